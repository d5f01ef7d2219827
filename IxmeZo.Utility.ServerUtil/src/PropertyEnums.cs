using System;

namespace IxmeZo.Utility.ServerUtil
{
    //Property selectors named by Constants.GetPropertyString; None and All are skipped there
    [Flags]
    public enum AssetProperty { None = 0, All = -1 }

    [Flags]
    public enum ChannelProperty { None = 0, All = -1 }

    [Flags]
    public enum VideoResourceProperty { None = 0, All = -1 }

    [Flags]
    public enum AudioResourceProperty { None = 0, All = -1 }

    [Flags]
    public enum TimecodeResourceProperty { None = 0, All = -1 }

    [Flags]
    public enum GPIResourceProperty { None = 0, All = -1 }
}
