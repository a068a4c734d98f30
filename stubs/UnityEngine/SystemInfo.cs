// Stand-in for the engine's SystemInfo, Profiler and Network.player: this machine's values where .NET knows them,
// a plain desktop description otherwise.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
	public static class SystemInfo
	{
		public static string deviceModel { get { return "PC"; } }
		public static string deviceName { get { return Environment.MachineName; } }
		public static DeviceType deviceType { get { return DeviceType.Desktop; } }
		public static string deviceUniqueIdentifier
		{
			get
			{
				byte[] h = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
				return Convert.ToHexString(h).ToLowerInvariant();
			}
		}
		public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
		public static int processorCount { get { return Environment.ProcessorCount; } }
		public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
		/// <summary>
		/// The graphics figures below are fixed in this stub; Unity reports those of the actual
		/// graphics device.
		/// </summary>
		public static int graphicsMemorySize { get { return 1024; } }
		public static string graphicsDeviceName { get { return "None"; } }
		public static string graphicsDeviceVendor { get { return "None"; } }
		public static string graphicsDeviceVersion { get { return "None"; } }
		public static int graphicsDeviceID { get { return 0; } }
		public static int graphicsShaderLevel { get { return 30; } }
		public static int graphicsPixelFillrate { get { return -1; } }
		public static int maxTextureSize { get { return 4096; } }
	}

	public static class Profiler
	{
		public static uint GetMonoUsedSize() { return (uint)Math.Min(GC.GetTotalMemory(false), uint.MaxValue); }
	}

	public struct NetworkPlayer
	{
		public string guid { get { return SystemInfo.deviceUniqueIdentifier; } }
	}

	public static class Network
	{
		public static NetworkPlayer player { get { return new NetworkPlayer(); } }
	}
}
