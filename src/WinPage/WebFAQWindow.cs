/*
 * Shows the FAQ page: Window_Set sets the title and points the browser at the absolute
 * NetWorks.FaqUrl address.
 */
using Microsoft.Web.WebView2.Core;
using System;
using AppStore.Utils;

namespace AppStore.WinPage
{
    #pragma warning disable CS8602
    internal class WebFAQWindow : WebBaseWindow
    {
        protected override void Window_Set()
        {
            this.TitleLabel.Text = "常见问题";

            this.BookBrowser.Source = new Uri(NetWorks.FaqUrl, UriKind.Absolute);
        }   
    }
}
