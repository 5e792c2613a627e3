/*
 * Builds a network name by replacing each macro key found in a template, matched without regard to
 * case, with its mapped value. When the template or the result is null or empty, the fixed
 * template "@%ADDR%" is used instead and gets the same substitutions.
 */
using Proxy.Mono.Utility;
using System.Collections.Generic;

namespace Proxy.Mono.Transport.PrxNetClient
{
public class NetworkName
{
	private Dictionary<string, string> networkNameMacroSubstitutions_ = new Dictionary<string, string>(new NoCaseComparer());

	private string networknameTemplate = "";

	public NetworkName()
	{
	}

	public override string ToString()
	{
		return this.ApplyNetworkNameMacroSubstitutions(this.networknameTemplate);
	}

	private string ApplyNetworkNameMacroSubstitutions(string result)
	{
		string text = result;
		if (text != null && text.Length > 0)
		{
			// Replacements run one after another in dictionary enumeration order, so a value that
			// contains another key may or may not be replaced again.
			foreach (KeyValuePair<string, string> keyValuePair in this.networkNameMacroSubstitutions_)
			{
				text = text.ReplaceNoCase(keyValuePair.Key, keyValuePair.Value);
			}
		}
		if (text == null || text.Length == 0)
		{
			text = this.ApplyNetworkNameMacroSubstitutions("@%ADDR%");
		}
		return text;
	}
}
}
