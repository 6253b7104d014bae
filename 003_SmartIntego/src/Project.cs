/*
 * Holds one project's name, password, directories and lock-file stream, together with its loaded
 * content and config, and offers validation and a text dump. The constructor creates a Project and
 * Initialize can later re-point it; unlike the constructor, Initialize keeps the current password
 * when passed null. Setting IsModified to false walks the Content tree and clears the modified
 * flags on its cards, nodes, locks and sectors. Validate checks the project's own fields and then
 * calls Content.Validate, and Dump writes Content only, so both need Content assigned first.
 */
using System;
using System.Linq;
using System.Text;
using System.Security;
using System.Diagnostics;
using System.IO;

namespace SmartIntego
{
    /// <summary>
    /// Represent a SmartIntego CEN-node project.
    /// </summary>
    [DebuggerStepThrough]
    public sealed class Project
    {
        /// <summary>
        /// Contain the interface for the SmartIntego system.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Title for indentification in UI.
        /// </summary>
        public string Title { get { return Name + (IsProjectTemplate ? " [Template]" : ""); } }

        public SecureString Pwd { get; private set; }

        internal string PwdHint { get; set; }

        public string Directory { get; private set; }

        public string TempDirectory { get; private set; }

        /// <summary>
        /// content of the project
        /// </summary>
        public ProjectContent Content { get; internal set; }

        /// <summary>
        /// configuration of the project
        /// </summary>
        public ProjectConfig Config { get; internal set; }

        internal FileStream LckStream { get; set; }

        /// <summary>
        /// False while Content is still null, so Title shows no template suffix before content is
        /// loaded.
        /// </summary>
        public bool IsProjectTemplate { get { return Content != null && Content.IsProjectTemplate; } }

        /// <summary>
        /// Directory is not checked here and may be null or empty; only Validate later requires it
        /// to name an existing folder.
        /// </summary>
        internal Project(string name, SecureString pwd, string directory, string tempDirectory)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            else if (pwd == null)
            {
                throw new ArgumentNullException("pwd");
            }
            else if (string.IsNullOrEmpty(tempDirectory))
            {
                throw new ArgumentNullException("tempDirectory");
            }

            Name = name;
            Pwd = pwd;
            Directory = directory;
            TempDirectory = tempDirectory;
        }

        /// <summary>
        /// Unlike the constructor, a null pwd is accepted here and leaves the existing Pwd in
        /// place, so re-pointing a project does not force a new password.
        /// </summary>
        internal void Initialize(string name, SecureString pwd, string directory, string tempDirectory)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            else if (string.IsNullOrEmpty(tempDirectory))
            {
                throw new ArgumentNullException("tempDirectory");
            }

            Name = name;
            if (pwd != null) Pwd = pwd;
            Directory = directory;
            TempDirectory = tempDirectory;
        }

        private bool _isModified;

        /// <summary>
        /// When IsModified is 'true', the project must be signed and saved to disk before importing it to CEN configuration database.
        /// </summary>
        public bool IsModified
        {
            get
            {
                return _isModified;
            }
            // Setting true only stores the flag; setting false also resets the nested flags below,
            // so one assignment marks the whole project as saved.
            set
            {
                _isModified = value;
                // With no Content yet, only the backing field changes.
                if (!_isModified && Content != null)
                {
                    Content.IsModified = false;
                    Content.WhiteListIsModified = false;
                    Content.IsGeneralLockConfigModified = false;

                    foreach (var cardCfg in Content.CardCfgs)
                    {
                        cardCfg.IsModified = false;

                        foreach (var cardCfgParam in cardCfg.Params)
                        {
                            cardCfgParam.IsModified = false;
                        }
                    }

                    foreach (var cenNode in Content.CenNodes)
                    {
                        cenNode.IsModified = false;

                        foreach (var lockNode in cenNode.LockNodes)
                        {
                            lockNode.IsModified = false;
                            // A LockNode and its Lock carry separate flags, so both are reset.
                            lockNode.Lock.IsModified = false;
                        }
                    }

                    foreach (var lockSector in Content.LockSectors)
                    {
                        lockSector.IsModified = false;
                    }

                    foreach (var cardCfg in Content.CardCfgs2)
                    {
                        cardCfg.IsModified = false;

                        foreach (var cardCfgParam in cardCfg.Params)
                        {
                            cardCfgParam.IsModified = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rejects both null and zero-length passwords, which is stricter than the constructor's
        /// null-only check.
        /// </summary>
        internal void SetPwd(SecureString pwd)
        {
            if (pwd == null)
            {
                throw new ArgumentNullException("pwd");
            }
            else if (pwd.Length == 0)
            {
                throw new ArgumentException("pwd");
            }

            // The previous SecureString is disposed before replacement, so any other holder of
            // that instance can no longer read it.
            if (Pwd != null) Pwd.Dispose();

            Pwd = pwd;
        }

        public override string ToString()
        {
            // Only "*" or "-" is written, so the password text never appears in logs or dumps.
            StringBuilder hasPwd = new StringBuilder(); if (Pwd != null) { hasPwd.Append("*"); } else { hasPwd.Append("-"); }

            return string.Format("Name=\"{0}\", Pwd=\"{1}\", Directory=\"{2}\", TempDirectory=\"{3}\", IsModified={4}", 
                Name, hasPwd.ToString(), Directory, TempDirectory, IsModified);
        }

        internal void Validate()
        {
            string s = ToString();

            if (string.IsNullOrEmpty(Name)) throw new InvalidOperationException(string.Format("Name is not valid. {0}", s));
            if (Pwd == null) throw new InvalidOperationException(string.Format("Pwd is not valid. {0}", s));
            // The folder must exist on disk when Validate runs, not just be non-empty.
            if (string.IsNullOrEmpty(Directory) || !System.IO.Directory.Exists(Directory)) throw new InvalidOperationException(string.Format("Directory is not valid. {0}", s));
            if (string.IsNullOrEmpty(TempDirectory) || !System.IO.Directory.Exists(TempDirectory)) throw new InvalidOperationException(string.Format("TempDirectory is not valid. {0}", s));

            // Throws NullReferenceException if Content has not been assigned.
            Content.Validate();
        }

        internal string Dump()
        {
            StringBuilder sb = new StringBuilder();
            // The header records local time at the moment of dumping, followed by the Content tree
            // under the "Project.Content" prefix.
            sb.AppendFormat("Created=\"{0}\"\r\n", DateTime.Now);
            Content.Dump("Project.Content", sb);
            return sb.ToString();
        }
    }
}
