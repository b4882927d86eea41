/*
 * Shows the contact-us page: Window_Set sets the title and points the browser at the absolute
 * NetWorks.ConUrl address.
 */
using Microsoft.Web.WebView2.Core;
using System;
using AppStore.Utils;

namespace AppStore.WinPage
{
    #pragma warning disable CS8602
    internal class WebConWindow : WebBaseWindow
    {
        protected override void Window_Set()
        {
            this.TitleLabel.Text = "联系我们";

            this.BookBrowser.Source = new Uri(NetWorks.ConUrl, UriKind.Absolute);
        }   
    }
}
