namespace SmartIntego
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Config data for tree node in project.
    /// </summary>
    [Serializable]
    public sealed class TreeNodeConfig
    {
        /// <summary>
        /// Node name.
        /// </summary>
        public string Name;

        /// <summary>
        /// IsExpanded.
        /// </summary>
        public bool IsExpanded;
    }

    /// <summary>
    /// Project config data.
    /// </summary>
    [Serializable]
    public sealed class ProjectConfig
    {
        /// <summary>
        /// Tree nodes.
        /// </summary>
        public List<TreeNodeConfig> TreeNodes = new List<TreeNodeConfig>();
    }
}
