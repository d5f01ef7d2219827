using System.IO.Ports;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
}
