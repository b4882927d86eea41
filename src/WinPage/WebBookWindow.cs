/*
 * Shows a web page titled with name at the absolute address url; both fields must be set before
 * Window_Set runs.
 */
using Microsoft.Web.WebView2.Core;
using System;

namespace AppStore.WinPage
{
    #pragma warning disable CS8602
    internal class WebBookWindow : WebBaseWindow
    {
        public string name, url;
        protected override void Window_Set()
        {
            this.TitleLabel.Text = name;

            this.BookBrowser.Source = new Uri(url, UriKind.Absolute);

            
        }
    }
}
