/*
 * Exposes folder-browser options on a window model by forwarding every property read and write to
 * the proxy held in the base class's WindowProxy, so the model keeps no state of its own.
 */
namespace VelviRio
{
    using System;

    public sealed class FolderBrowserWindowModel : WindowModelBase
    {
        /// <summary>
        /// The cast runs on each access and throws if WindowProxy holds a proxy that does not
        /// implement IFolderBrowserWindowProxy.
        /// </summary>
        private IFolderBrowserWindowProxy FolderBrowserWindowProxy
        {
            get
            {
                return (IFolderBrowserWindowProxy)WindowProxy;
            }
        }

        public bool NewFolderButtonVisible
        {
            get
            {
                return FolderBrowserWindowProxy.NewFolderButtonVisible;
            }

            set
            {
                FolderBrowserWindowProxy.NewFolderButtonVisible = value;
            }
        }

        /// <summary>
        /// A special-folder value, not a path, so only predefined system folders can be chosen.
        /// </summary>
        public Environment.SpecialFolder InitialDirectory
        {
            get
            {
                return FolderBrowserWindowProxy.InitialDirectory;
            }

            set
            {
                FolderBrowserWindowProxy.InitialDirectory = value;
            }
        }

        public string Path
        {
            get
            {
                return FolderBrowserWindowProxy.Path;
            }

            set
            {
                FolderBrowserWindowProxy.Path = value;
            }
        }
    }
}
