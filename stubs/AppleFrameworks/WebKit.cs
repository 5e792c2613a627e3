// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): WebKit's legacy WebView, headless.
// LoadRequest fetches the page over HTTP (following redirects) with cookies kept in
// NSHttpCookieStorage.SharedStorage, then raises the load-finished events on the main loop with the
// request of the page finally loaded. Nothing is rendered and no script runs; a driver follows a
// link by loading its URL into the frame.
using System;
using System.Net.Http;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit
{
	public class WebDataSource : NSObject
	{
		internal WebDataSource(NSUrlRequest request, NSData data) { Request = request; Data = data; }
		public NSUrlRequest Request { get; }
		public NSData Data { get; }
	}

	public class WebResourceCompletedEventArgs : EventArgs
	{
		internal WebResourceCompletedEventArgs(WebDataSource dataSource) { DataSource = dataSource; }
		public WebDataSource DataSource { get; }
	}

	public class WebFrameEventArgs : EventArgs
	{
		internal WebFrameEventArgs(WebFrame forFrame) { ForFrame = forFrame; }
		public WebFrame ForFrame { get; }
	}

	public class WebFrame : NSObject
	{
		static readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = NSHttpCookieStorage.SharedStorage.Container });
		readonly WebView view;
		internal WebFrame(WebView view) { this.view = view; }

		public WebDataSource DataSource { get; private set; }

		public async void LoadRequest(NSUrlRequest request)
		{
			try {
				using var response = await http.GetAsync(request.Url.AbsoluteString);
				var body = await response.Content.ReadAsByteArrayAsync();
				var loaded = new NSUrlRequest(new NSUrl(response.RequestMessage.RequestUri.AbsoluteUri));
				MainLoop.Post(() => {
					DataSource = new WebDataSource(loaded, NSData.FromArray(body));
					view.Loaded(this);
				});
			} catch (Exception e) {
				Console.Error.WriteLine($"[WebKit] loading {request.Url} failed: {e.Message}");
			}
		}
	}

	public class WebView : NSView
	{
		public WebView() { MainFrame = new WebFrame(this); }
		public WebView(CGRect frame) : base(frame) { MainFrame = new WebFrame(this); }

		public WebFrame MainFrame { get; }
		public event EventHandler<WebResourceCompletedEventArgs> OnFinishedLoading;
		public event EventHandler<WebFrameEventArgs> FinishedLoad;

		internal void Loaded(WebFrame frame)
		{
			OnFinishedLoading?.Invoke(this, new WebResourceCompletedEventArgs(frame.DataSource));
			FinishedLoad?.Invoke(this, new WebFrameEventArgs(frame));
		}
	}
}
