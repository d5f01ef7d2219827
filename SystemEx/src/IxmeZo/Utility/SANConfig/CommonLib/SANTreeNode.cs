namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Toolbar images of the tree node commands.
    /// </summary>
    public class SANTreeNode
    {
        /// <summary>
        /// Indices in the configuration tree's image list (20 reboot, 21 shutdown).
        /// </summary>
        public enum ImageIndex
        {
            reboot = 20,
            powerdown = 21
        }
    }
}
