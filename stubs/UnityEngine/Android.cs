// Stand-ins for the engine's AndroidJavaObject and AndroidJavaClass: the platform here is not Android, so there is
// no Java side; a Java class fails as it does off Android, but for an outside plugin's class that has a stand-in.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	// The Java side of an outside plugin's class, standing in for it (stubs/Plugins): it answers static calls for the
	// class and calls on the objects it hands out.
	public abstract class AndroidJavaStandIn
	{
		public abstract object CallStatic(string methodName, object[] args);
		public abstract object Call(string methodName, object[] args);
	}

	public class AndroidJavaObject : IDisposable
	{
		// The plugin classes that have a stand-in, by Java class name.
		static readonly Dictionary<string, Func<AndroidJavaStandIn>> s_standIns = new Dictionary<string, Func<AndroidJavaStandIn>>
		{
			{ CALLALIONotificationsJava.ClassName, () => CALLALIONotificationsJava.Class },
		};

		readonly AndroidJavaStandIn m_standIn;

		public AndroidJavaObject(string className, params object[] args) { throw NotAndroid(className); }
		// An object of a plugin's stand-in, as its calls hand it out.
		public AndroidJavaObject(AndroidJavaStandIn standIn) { m_standIn = standIn; }
		internal AndroidJavaObject(string className, bool isClass)
		{
			Func<AndroidJavaStandIn> find;
			if (!s_standIns.TryGetValue(className, out find)) throw NotAndroid(className);
			m_standIn = find();
		}
		internal static Exception NotAndroid(string className) { return new PlatformNotSupportedException("AndroidJavaObject " + className + ": the platform is not Android."); }

		public void Call(string methodName, params object[] args) { m_standIn.Call(methodName, args); }
		public T Call<T>(string methodName, params object[] args) { return (T)m_standIn.Call(methodName, args); }
		public T Get<T>(string fieldName) { throw NotAndroid(fieldName); }
		public T CallStatic<T>(string methodName, params object[] args) { return (T)m_standIn.CallStatic(methodName, args); }
		public T GetStatic<T>(string fieldName) { throw NotAndroid(fieldName); }
		public void Dispose() { }
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className, true) { }
	}
}
