/*
 * Holds a version string and a build string as bindable properties, and writes each one through
 * the Set helper inherited from NotifyModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ReSI.Models;

namespace ReSI.ViewModels
{
    internal class AboutViewModel : NotifyModel
    {
        private string _version;
        private string _build;

        public string Version
        {
            get { return _version; }
            set { Set(ref _version, value); }
        }

        public string Build
        {
            get { return _build; }
            set { Set(ref _build, value); }
        }
    }
}
