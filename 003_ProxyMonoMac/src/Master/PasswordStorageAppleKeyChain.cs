/*
 * Stores, loads and deletes passwords as macOS keychain generic-password items, with the endpoint
 * name as service, the username as account and the password kept as UTF-8 bytes. Saving removes
 * any existing item first, adds the new one, then looks it up again to set its description and
 * label.
 */
using System;
using System.Text;
using Proxy.Mono.Master.CommonMaster;

namespace Proxy.Mono.Mac.Master;

public class PasswordStorageAppleKeyChain : IPasswordStorage
{
    public PasswordStorageAppleKeyChain()
    {
    }

    public void LoadPassword(string endpointName, string username, out string password)
    {
        // Starts empty, so a missing item yields "" rather than an error; any other non-success
        // status throws.
        password = "";
        var result = Security.SecKeyChain.FindGenericPassword(endpointName, username, out var rawData);
        if (result == Security.SecStatusCode.Success)
            password = Encoding.UTF8.GetString(rawData);
        else if (result != Security.SecStatusCode.ItemNotFound)
            throw new Exception(string.Format("Error getting password from keychain: {0}", result));
    }

    public void SavePassword(string endpointName, string username, string password)
    {
        // first remove the old key if exists
        RemovePassword(endpointName, username);

        // save the new one
        Security.SecStatusCode status;
        byte[] data = Encoding.UTF8.GetBytes(password);
        status = Security.SecKeyChain.AddGenericPassword(endpointName, username, data);
        if (status != Security.SecStatusCode.Success)
            throw new Exception(string.Format("Unable to save password to keychain: {0}", status));

        // update metadata on the item
        Security.SecRecord query = new Security.SecRecord(Security.SecKind.GenericPassword);
        query.Service = endpointName;
        query.Account = username;
        if (Security.SecKeyChain.QueryAsRecord(query, out status) != null)
        {
            Security.SecRecord update = new Security.SecRecord();
            update.Description = strings.BrandName + " Gateway password";
            // For endpoint "work" and user "ann" the label is "work (ann)".
            update.Label = string.Format("{0} ({1})", endpointName, username);
            status = Security.SecKeyChain.Update(query, update);
        }
    }

    public void RemovePassword(string endpointName, string username)
    {
        // A removal failure, including when no item exists, is not reported, so SavePassword can
        // call this before every add.
        Security.SecStatusCode result = Security.SecKeyChain.Remove(new Security.SecRecord(Security.SecKind.GenericPassword) {
            Service = endpointName,
            Account = username
        });
        if (result != Security.SecStatusCode.Success)
        {
            // possibly error, but there's no meaning if this one fails
        }
    }
}
