// Stand-ins for the engine's AndroidJavaObject and AndroidJavaClass: the platform here is not Android, so there is
// no Java side; creating one fails as it does off Android, and src only reaches them on that platform.
using System;

namespace UnityEngine
{
	public class AndroidJavaObject : IDisposable
	{
		public AndroidJavaObject(string className, params object[] args) { throw NotAndroid(className); }
		internal static Exception NotAndroid(string className) { return new PlatformNotSupportedException("AndroidJavaObject " + className + ": the platform is not Android."); }

		public void Call(string methodName, params object[] args) { throw NotAndroid(methodName); }
		public T Call<T>(string methodName, params object[] args) { throw NotAndroid(methodName); }
		public T Get<T>(string fieldName) { throw NotAndroid(fieldName); }
		public T CallStatic<T>(string methodName, params object[] args) { throw NotAndroid(methodName); }
		public T GetStatic<T>(string fieldName) { throw NotAndroid(fieldName); }
		public void Dispose() { }
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className) { }
	}
}
