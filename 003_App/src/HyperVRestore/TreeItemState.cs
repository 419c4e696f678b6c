namespace HyperVRestore
{
    /// <summary>Whether a node of the VM tree (by its VM's GUID) was expanded, kept across a refresh.</summary>
    public partial class TreeItemState
    {
        private readonly string itemId;
        private readonly bool expanded;

        public TreeItemState(string itemId, bool expanded)
        {
            this.itemId = itemId;
            this.expanded = expanded;
        }

        /// <summary>The GUID of the node's VM.</summary>
        public string GetItemId()
        {
            return itemId;
        }

        /// <summary>Whether the node was expanded.</summary>
        public bool IsExpanded()
        {
            return expanded;
        }
    }
}
