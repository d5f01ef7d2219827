namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class SANTreeNodeCommand
    {
        /// <summary>
        /// Commands take no arguments and return nothing, so any state a command needs must be
        /// captured by the delegate itself.
        /// </summary>
        public delegate void CommandMethodDelegate();
        /// <summary>
        /// Set only by the constructor, so the command run for a node can never change afterwards.
        /// </summary>
        CommandMethodDelegate m_Method;
        string m_DisplayName;
        int m_ImgIndex;
        string m_BtnText;

        /// <summary>
        /// A real simple command node for the tree view.
        /// </summary>
        /// <param name="method">The method to be executed when the node is executed</param>
        /// <param name="displayName">The name to display on the tree (i.e "add")</param>
        public SANTreeNodeCommand(CommandMethodDelegate method, string displayName)
        {
            m_Method = method;
            m_DisplayName = displayName;
            // -1 means no image is set until ImageIndex is assigned.
            m_ImgIndex = -1;
            // An empty string means no toolbar text has been set yet.
            m_BtnText = "";
        }

        /// <summary>
        /// the name to display in the tree
        /// </summary>
        public string DisplayName { get { return m_DisplayName; } }
        /// <summary>
        /// the image index in the SANConfig.MainForm.imageList for the image this command uses
        /// </summary>
        public int ImageIndex { get { return m_ImgIndex; } set { m_ImgIndex = value; } }
        /// <summary>
        /// the text to display in the tool bar button
        /// </summary>
        public string ToolBarBtnText { get { return m_BtnText; } set { m_BtnText = value; } }

        /// <summary>
        /// the method for the command
        /// </summary>
        public CommandMethodDelegate Method { get { return m_Method; } }
    }
}
