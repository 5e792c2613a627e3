// WARNING
//
// This file has been generated automatically by Rider IDE
//   to store outlets and actions made in Interface Builder.
// If you need to move a file, rename a type or namespace,
// do this from the Project Explorer
// so that the references in this file get updated automatically.
namespace Proxy.Mono.Mac.CommonControls
{
	using Foundation;
	using System.CodeDom.Compiler;
	using AppKit;
	
	[Register ("CredentialsDialog1")]
	partial class CredentialsDialog : NSWindow
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
