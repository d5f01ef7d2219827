/*
 * Drives a write filter through a manager object found by reflection in an interop assembly at a
 * fixed system path. The constructor loads that assembly and creates the manager once; GetState
 * then calls its IsFilterEnabled method and stores whether the filter is on now and whether it is
 * set for the next session. Enable and Disable call GetState first and use those two stored flags
 * to decide whether EnableFBWF must be called, so the fields are shared state written by GetState
 * and read right after. When the assembly is missing or fails to load, GetState reports false and
 * no filter call is made.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

using IxmeZo.Utility.SANConfig.CommonLib;

using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;


namespace IxmeZo.Utility.SANConfig.MxClientInterface
{
	/// <summary>
	/// Write filter control, exposed through .NET remoting.
	/// </summary>
    public class WriteFilterMgr : System.MarshalByRefObject, IWriteFilter
    {
        // Private members
        private Logger m_log;

        private bool deviceSpecificLockState;
        /// <summary>
        /// isLocked and isLockedForNextSession hold the current and next-session filter state from
        /// the last successful GetState call; both start false.
        /// </summary>
        private bool isLocked;
        private bool isLockedForNextSession;
        private bool operationSuccessful;
        private bool rebootRequired;

        /// <summary>
        /// Full path of the interop assembly; Init checks that the file exists before loading it.
        /// </summary>
        static private String embeddedInteropLocation = "C:\\Windows\\System32\\Interop.GVFBWFLib.dll";

        /// <summary>
        /// Manager instance and its type, set together by Init; both stay null when loading fails,
        /// which GetState treats as failure.
        /// </summary>
        private object iGVFBWFMgrBaseObject;
        private Type gvfbwfmgrType;

        /// <summary>
        /// Constructor.
        /// </summary>
        public WriteFilterMgr()
        {
            m_log = new Logger();
            m_log.CreateLog("IxmeZo K2 Config");
            // Init runs once per instance, so the assembly is loaded and the manager created when
            // the object is constructed.
            Init();
        }

        private void Init()
        {
            // Load Config filter manager
            if (System.IO.File.Exists(embeddedInteropLocation))
            {
                try
                {
                    Assembly embeddedClass = Assembly.LoadFrom(embeddedInteropLocation);
                    Type[] types = embeddedClass.GetTypes();

                    foreach (Type type in types)
                    {
                        // Any class implementing an interface named IGVFBWFMgr is instantiated; if
                        // several do, the last one found is kept, and a failure while loading or
                        // creating is logged and leaves the manager null.
                        if (type.IsClass && type.GetInterface("IGVFBWFMgr") != null)
                        {
                            iGVFBWFMgrBaseObject = Activator.CreateInstance(type);
                            this.gvfbwfmgrType = type;
                            m_log.Write("Loaded filter manager", Logger.EventSeverity.Informational);
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_log.Write("Could not load filter manager " + ex.Message);
                }
            }
        }

        // IWriteFilter interface
        public bool GetState(ref bool bEnabled)
        {
            // Determine if we have access to the instance of the write filter object,  if we do,  then we will
            // proceed to call the instance method via the constructed reflection MethodInfo class.  

            bool successfulOperation = true;
            try
            {
                // Without a manager no call is made and false is returned, leaving bEnabled and
                // the stored flags unchanged.
                if (iGVFBWFMgrBaseObject != null)
                {
                    // Set up verbose parameter modifiers to account for use of out parameters to method.
                    ParameterModifier[] mic = new ParameterModifier[1];
                    mic[0] = new ParameterModifier(2);

                    // The two parameters are out parameters.  Indicate that.
                    mic[0][0] = true;
                    mic[0][1] = true;

                    Type[] typeParms = new Type[2];
                    // UInt32& is the by-reference type, which is how reflection describes out
                    // parameters, so GetMethod finds IsFilterEnabled with two out uint parameters.
                    typeParms.SetValue(Type.GetType("System.UInt32&"), 0);
                    typeParms.SetValue(Type.GetType("System.UInt32&"), 1);

                    // Bind to the method.
                    MethodInfo isFilterEnabledMethod = gvfbwfmgrType.GetMethod("IsFilterEnabled", typeParms, mic);

                    object[] parms = new Object[2];


                    // Invoke writes the out values back into parms; slot 0 is read as the
                    // current-session state and slot 1 as the next-session state, each nonzero
                    // value meaning on.
                    isFilterEnabledMethod.Invoke(iGVFBWFMgrBaseObject, parms);

                    this.isLocked = (((uint)parms[0] == 0) ? false : true);
                    this.isLockedForNextSession = (((uint)parms[1] == 0) ? false : true);
                    m_log.Write("State Now" + isLocked.ToString() + " Next " + isLockedForNextSession.ToString(), Logger.EventSeverity.Informational);


                    // Reports enabled when the filter is on now or is set for the next session, so
                    // current 0 and next 1 gives true.
                    if (isLocked || isLockedForNextSession)
                    {
                        bEnabled = true;
                    }
                    else
                    {
                        bEnabled = false;
                    }

                    successfulOperation = true;
                }
                else
                {
                    successfulOperation = false;
                }

            }

            catch (Exception ex)
            {
                m_log.Write("Error getting state " + ex.Message);
                successfulOperation = false;
            }
            return successfulOperation;
        }

        public bool Disable()
        {
            bool successfulOperation = true;
            try
            {
                bool enabled = false;
                // The branches read the flags GetState stores; if GetState fails they keep earlier
                // values, which are false before any successful call, and Disable then returns
                // true without calling the manager.
                GetState(ref enabled);
                // Nothing to do when the filter is off now and not set for the next session.
                if (isLocked == false && isLockedForNextSession == false)
                {
                    successfulOperation = true; // don't care
                    return successfulOperation;
                }
                else if (isLocked == true && isLockedForNextSession == false)
                {
                    successfulOperation = true; // Filter will be unloaded on next re-boot - so we're good.
                    return successfulOperation;
                }
                else if (isLockedForNextSession == true)
                {
                    // When the filter is set for the next session, EnableFBWF(false) is called to
                    // clear that setting; a missing manager makes this path return false.
                    if (iGVFBWFMgrBaseObject != null)
                    {
                        ParameterModifier[] mic = new ParameterModifier[1];
                        mic[0] = new ParameterModifier(2);
                        mic[0][0] = false;

                        Type[] typeParms = new Type[1];
                        // EnableFBWF is bound by its single bool parameter, and the same binding
                        // is used by Enable.
                        typeParms.SetValue(Type.GetType("System.Boolean"), 0);

                        // Bind to the method.
                        MethodInfo setFilterEnabledMethod = gvfbwfmgrType.GetMethod("EnableFBWF", typeParms, mic);

                        Boolean filterEnable = false;
                        object[] parms = new Object[1];
                        parms.SetValue(filterEnable, 0);
                        setFilterEnabledMethod.Invoke(iGVFBWFMgrBaseObject, parms);
                        m_log.Write("Disabled now", Logger.EventSeverity.Informational);
                        successfulOperation = true;
                    }
                    else
                    {
                        successfulOperation = false;
                    }
                }
                else
                {
                    successfulOperation = true;
                }
            }
            catch (Exception ex)
            {
                successfulOperation = false;
                m_log.Write("Error disabling filter " + ex.Message);
            }

            return successfulOperation;
        }

        public bool Enable()
        {
            bool successfulOperation = true;
            try
            {
                bool enabled = false;
                // Flags are read as in Disable: a failed GetState leaves the earlier values, and
                // with both false Enable goes on to call EnableFBWF(true) only if the manager
                // exists.
                GetState(ref enabled);
                // Already set for the next session, whether or not it is on now, so no call is
                // needed.
                if (isLocked == true && isLockedForNextSession == true)
                {
                    successfulOperation = true;
                    return successfulOperation;
                }
                else if (isLocked == false && isLockedForNextSession == true)
                {
                    successfulOperation = true; // Filter will be loaded on next re-boot - so we're good.
                    return successfulOperation;
                }

                if (isLockedForNextSession == false)
                {
                    if (iGVFBWFMgrBaseObject != null)
                    {
                        ParameterModifier[] mic = new ParameterModifier[1];
                        mic[0] = new ParameterModifier(2);
                        mic[0][0] = false;

                        Type[] typeParms = new Type[1];
                        typeParms.SetValue(Type.GetType("System.Boolean"), 0);

                        // Bind to the method.
                        MethodInfo setFilterEnabledMethod = gvfbwfmgrType.GetMethod("EnableFBWF", typeParms, mic);

                        Boolean filterEnable = true;
                        object[] parms = new Object[1];
                        parms.SetValue(filterEnable, 0);
                        // On this path successfulOperation keeps its initial true value, and an
                        // exception from Invoke is caught below and reported as false.
                        setFilterEnabledMethod.Invoke(iGVFBWFMgrBaseObject, parms);
                        m_log.Write("Enabled filter", Logger.EventSeverity.Informational);
                    }
                    else
                    {
                        successfulOperation = false;
                    }
                }
                else
                {
                    successfulOperation = true;
                }

            }
            catch (Exception ex)
            {
                successfulOperation = false;
                m_log.Write("Error enabling filter " + ex.Message);
            }

            return successfulOperation;
        }


    }
}
