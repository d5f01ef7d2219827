// Stand-in for the StorNext file system manager (FSM) heartbeat, which is not here: the FSM of a
// file system keeps a record in the shared memory "cvfs_hmon_<FileSystemName>" (under Mono, the file
// /dev/shm/cvfs_hmon_<name>, as the win32 stand-in opens it) whose counter it advances while it
// runs, with a flag saying whether it is the active FSM. Usage:
//   FsmHeartbeat.exe <FileSystemName> active|standby [<peer FileSystemName>]
// A standby FSM with a peer becomes active when the peer's counter stands still for 5 s, as the
// StorNext failover does when the active FSM stops. The record: magic, version, length, active,
// heartbeat (32-bit little-endian values from byte 0), 64 bytes in all.
// The FSM runs under the file system services of this machine's StorNext install (HKLM CvfsRoot):
// it ends, no longer active, when they are stopped (rmsvc writes "stopped" to <CvfsRoot>/data/services).
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Stubs.StorNext
{
	static class FsmHeartbeat
	{
		const int Length = 64;

		static FileStream Record(string name)
		{
			return new FileStream("/dev/shm/cvfs_hmon_" + name, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
		}

		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: FsmHeartbeat.exe <FileSystemName> active|standby [<peer FileSystemName>]");
				return 1;
			}
			bool active = args[1] == "active";
			string peer = args.Length > 2 ? args[2] : null;
			int lastPeerBeat = -1, still = 0;
			byte[] record = new byte[Length];
			string cvfsRoot = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\ADIC\CentraVision File System\1", "CvfsRoot", null);
			string services = cvfsRoot == null ? null : Path.Combine(cvfsRoot, "data", "services");
			using (FileStream fs = Record(args[0]))
			{
				fs.SetLength(Length);
				for (int beat = 1; ; beat++)
				{
					bool stopped = services != null && File.Exists(services) && File.ReadAllText(services).Trim() == "stopped";
					active &= !stopped;
					if (!active && peer != null && !stopped)
					{
						byte[] peerRecord = new byte[Length];
						using (FileStream p = Record(peer))
							p.Read(peerRecord, 0, Length);
						int peerBeat = BitConverter.ToInt32(peerRecord, 16);
						still = peerBeat == lastPeerBeat ? still + 1 : 0;
						lastPeerBeat = peerBeat;
						if (still >= 5)
						{
							active = true;
							Console.WriteLine("{0}: the active FSM {1} stopped; now active", args[0], peer);
						}
					}
					foreach (int[] v in new int[][] { new[] { 0, 0x686d6f6e }, new[] { 4, 1 }, new[] { 8, Length }, new[] { 12, active ? 1 : 0 }, new[] { 16, beat } })
						BitConverter.GetBytes(v[1]).CopyTo(record, v[0]);
					fs.Seek(0, SeekOrigin.Begin);
					fs.Write(record, 0, Length);
					fs.Flush();
					if (stopped)
					{
						Console.WriteLine("{0}: the file system services stopped; the FSM ends", args[0]);
						return 0;
					}
					Thread.Sleep(1000);
				}
			}
		}
	}
}
