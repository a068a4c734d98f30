/*
 * Classifies the device once in Init, setting low fill-rate, low memory and low CPU flags, a
 * minimum-spec flag and a texture compression type from Unity SystemInfo checks and GPU name
 * parsing. Getters then expose these results. GetAssetQuality picks SD or HD from the flags unless
 * a quality is forced on Main. Update keeps a separate 30-frame average frame rate, which GetFPS
 * reports.
 */
using UnityEngine;
using System.Runtime.InteropServices;

public static class ScalabilityMgr
{
	public enum CompressionType
	{
		ETC,
		PVRTC,
		ATC,
		DXT
	}
	
	/// <summary>
	/// At 60 fps, a new average is produced about every half second.
	/// </summary>
	const int FRAMES_TO_AVERAGE  = 30;
	
    private static bool m_lowFillDevice;
    private static bool m_lowMemDevice;
    private static bool m_lowCPUDevice;
	private static CompressionType m_compressionType;
    private static int  m_minspecSysMem;
    private static int m_minspecGPUMem;
	private static bool m_meetsMinspec;
	private static bool m_isKindle;
	private static bool m_isTegra;
    private static float m_fps = -1.0f;
    private static float m_curTime;
    private static int m_numFrames = 0;    
    
    /// <summary>
    /// Native Android plugin; its int result is cast straight to CompressionType, so it must follow
    /// the enum order ETC=0, PVRTC=1, ATC=2, DXT=3.
    /// </summary>
    [DllImport("sncandroidshim", EntryPoint = "GetCompressionType")]
    public static extern int GetCompressionType();

    /// <summary>
    /// The order of checks matters, because the vendor blocks run after the generic memory and CPU
    /// checks and can override them. Init never clears the low CPU or low memory flags; only the
    /// PowerVR branch can clear low fill rate.
    /// </summary>
    public static void Init(int minSysMem, int minGPUMem)
    {
        m_minspecSysMem = minSysMem;
        m_minspecGPUMem = minGPUMem;
		m_meetsMinspec = true;
		m_isTegra = false;
	
        //-----------------[ General iOS Settings / Fixes ]--------------------------------
        // slow EAGL memory devices (for iOS)
        if( Application.platform == RuntimePlatform.IPhonePlayer  
          && SystemInfo.deviceModel.Contains("iPhone3") )
        {
            // setting lower LOD for iphone 3
            m_lowFillDevice = true;
            m_lowCPUDevice = true;
        }
		else if (Application.platform == RuntimePlatform.Android && SystemInfo.deviceModel.Contains("Amazon"))
		{
			m_isKindle = true;
            m_lowMemDevice = true;
		}
		
		// VRAM Cut off
        if ( SystemInfo.graphicsMemorySize <= (200) && SystemInfo.systemMemorySize/8 <= (200) )
        {
            m_lowFillDevice = true;
        }
		
		// GPU memory below the minimum passed to Init fails the minimum spec; a Tegra 3 or later
		// can restore it further down.
		if( SystemInfo.graphicsMemorySize < m_minspecGPUMem )
		{
			m_meetsMinspec = false;
		}

        //SystemMem Cut Off
        if( SystemInfo.systemMemorySize <= (500*2) )
        {
            m_lowMemDevice = true;
        }
		
		if( SystemInfo.systemMemorySize < m_minspecSysMem )
		{
			m_meetsMinspec = false;
		}

        // CPU Cut off
        if(SystemInfo.processorCount == 1)
        {
            m_lowCPUDevice = true;
        }
        //----------------------------------------------------------------

		// QUALCOMM
		if(SystemInfo.graphicsDeviceVendor.Contains("Qualcomm") )
        {
			// VRAM hard cut
			// Note : HTC One has 270MB but does not perform well
			bool lowPerfPhone = false;
			// Some named Qualcomm phones are forced to low fill rate and low memory regardless of
			// the generic checks.
			if( SystemInfo.deviceModel.Contains("HTC One") && 
				SystemInfo.graphicsMemorySize < 250 )
			{
				lowPerfPhone = true;
			}
			if( SystemInfo.deviceModel.Contains("C6903") || // Xperia Z1
				SystemInfo.deviceModel.Contains("C6603") ) // Xperia Z
			{
				lowPerfPhone = true;
			}
			
			if( lowPerfPhone )
			{
				m_lowFillDevice = true;
				m_lowMemDevice = true;
			}
			
			
			// Adreno stuff
			string modName = SystemInfo.graphicsDeviceName;
			string askName = "Adreno (TM)";
			if( modName.Contains( askName ) )
			{
				int adrenoModel = -1;
				// For example, "Adreno (TM) 320" leaves " 320", which parses to 320 and is not
				// flagged. When parsing fails, TryParse sets 0, which counts as below 300.
				modName = modName.Substring( askName.Length );
				int.TryParse( modName, out adrenoModel );
				if( adrenoModel != -1 &&
					adrenoModel < 300 ) // Adreno 2xx and below are slower.
				{
					m_lowFillDevice = true;
				}
			}

        }
		// NVIDIA
        if(SystemInfo.graphicsDeviceVendor.Contains("NVIDIA") )
        {
			string deviceName = SystemInfo.graphicsDeviceName;
			string askName = "NVIDIA Tegra"; 
			
			if( deviceName.Contains( askName ) )
			{
				m_isTegra = true;
				int modNum = -1;
				deviceName = deviceName.Substring( askName.Length );
				// "NVIDIA Tegra 3" parses to 3; a value below 3 means low fill rate.
				int.TryParse(deviceName,out modNum);
				if ( modNum != -1 )
				{
					// NOTE: This Nexus 7 is a verrrrrry interesting case.
					//       it bumps the res up to 200%, thus the INITIAL fill rate is low 
					//	     but it's able to hold 60fps.  
					if( modNum < 3 )
					{
						m_lowFillDevice = true;
					}
					else
					{
						// Overrides an earlier failed memory check, so a Tegra 3 or later always
						// meets the minimum spec.
						m_meetsMinspec = true;
					}
				}
			}
        }
		// IMAGINATION
		// PowerVR SGX
		if( SystemInfo.graphicsDeviceVendor.Contains("Imagination") )
		{
            string deviceName = SystemInfo.graphicsDeviceName;
			string askName = "PowerVR SGX";
			
			if( deviceName.Contains( askName ) )
			{
				int modNum = -1;
				deviceName = deviceName.Substring( askName.Length );
				// For example, SGX 540 parses to 540 and is flagged, while SGX 543 parses to 543
				// and clears a low-fill flag set by earlier checks.
				int.TryParse(deviceName,out modNum);
				if ( modNum != -1 )
				{
					if( modNum <= 540 )
					{
						m_lowFillDevice = true;	
					}
					else
					{
						m_lowFillDevice = false;	
					}
				}
			}
		}
		
        if(m_lowFillDevice)
			DBG.Log("Found Low Fillrate device", DBG.LogSeverity.INFO, DBG.Category.System);
        if(m_lowCPUDevice)
			DBG.Log("Found Low CPU device", DBG.LogSeverity.INFO, DBG.Category.System);
        if (m_lowMemDevice)
			DBG.Log("Found Low Mem device", DBG.LogSeverity.INFO, DBG.Category.System);
		if( m_isKindle )
			DBG.Log("Found Kindle device", DBG.LogSeverity.INFO, DBG.Category.System);

		DBG.Log("DeviceModel=" + SystemInfo.deviceModel, DBG.LogSeverity.INFO, DBG.Category.System);
		DBG.Log("DeviceName=" + SystemInfo.deviceName, DBG.LogSeverity.INFO, DBG.Category.System);
		DBG.Log("DeviceType=" + SystemInfo.deviceType.ToString(), DBG.LogSeverity.INFO, DBG.Category.System);
		DBG.Log("SysMem=" + SystemInfo.systemMemorySize.ToString(), DBG.LogSeverity.INFO, DBG.Category.System);
		DBG.Log("GPUDeviceID=" + SystemInfo.graphicsDeviceID.ToString(), DBG.LogSeverity.INFO, DBG.Category.System);		
		DBG.Log("GPUName=" + SystemInfo.graphicsDeviceName, DBG.LogSeverity.INFO, DBG.Category.System);		
		DBG.Log("GPUVendor=" + SystemInfo.graphicsDeviceVendor, DBG.LogSeverity.INFO, DBG.Category.System);		
		DBG.Log("GPUVersion=" + SystemInfo.graphicsDeviceVersion, DBG.LogSeverity.INFO, DBG.Category.System);	
		DBG.Log("GPUMem=" + SystemInfo.graphicsMemorySize.ToString(), DBG.LogSeverity.INFO, DBG.Category.System);	
		DBG.Log("GPUFillRate=" + SystemInfo.graphicsPixelFillrate.ToString(), DBG.LogSeverity.INFO, DBG.Category.System);
		DBG.Log("GPUShaderLevel=" + SystemInfo.graphicsShaderLevel.ToString(), DBG.LogSeverity.INFO, DBG.Category.System);	
		DBG.Log("GPUMaxTex=" + SystemInfo.maxTextureSize.ToString(), DBG.LogSeverity.INFO, DBG.Category.System);
  
		// Runs last, after the device details have been logged.
		SetDeviceCompressionInternal();
  
    }

    public static float GetFPS()
    {
        // Reports 60 until Update has completed its first sample.
        if (m_fps == -1)
        {
            return 60;
        }
        return m_fps;
    }
    
    public static bool IsLowFillRate()
    {
        return m_lowFillDevice;
    }

    public static bool IsLowCPU()
    {
        return m_lowCPUDevice;
    }

    public static bool IsLowMem()
    {
        return m_lowMemDevice;
    }
	
	public static bool MeetsMinspec()
	{
		return m_meetsMinspec;
	}
    
    /// <summary>
    /// A quality set on Main other than AUTO wins; otherwise any one of the three low flags gives
    /// SD.
    /// </summary>
    public static AssetQuality GetAssetQuality()
    {
		if (Main.GetInstance().AssetBundleQuality != AssetQuality.AUTO)
        {
            return Main.GetInstance().AssetBundleQuality;
        }
        
        if (ScalabilityMgr.IsLowCPU() || ScalabilityMgr.IsLowFillRate() || ScalabilityMgr.IsLowMem())
        {
            return AssetQuality.SD;
        }
        return AssetQuality.HD;
    }
	
	public static CompressionType GetDeviceCompression()
	{
		return m_compressionType;	
	}
	
	public static bool IsKindle()
	{
		return m_isKindle;	
	}
	
	public static bool IsTegra()
	{
		return m_isTegra;
	}

    public static void Update()
    {
        // calculate fps
        if (GlobalVars.isWorldFinishedPopulating && !WinMgr.GetInstance().loadingWin.gameObject.activeSelf && !WinMgr.GetInstance().loadinGlobeWin.gameObject.activeSelf)
        {
            if (Time.deltaTime < (Time.deltaTime*4))//Ignore dt because of pause
            {
                m_numFrames++;
                m_curTime += Time.deltaTime;
                if (m_numFrames >= FRAMES_TO_AVERAGE)
                {
                    // For example, 30 frames over 0.5 seconds gives 60 fps; both totals then reset
                    // for the next window.
                    m_fps = m_numFrames / m_curTime;
                    m_curTime = 0;
                    m_numFrames = 0;
                }
            }
        }
    }

    private static void SetDeviceCompressionInternal()
    {
        // Non-Android platforms get DXT; on Android, Intel GPUs get DXT and all others use the
        // native plugin's answer.
        if (Application.platform == RuntimePlatform.Android)
        {
            if (SystemInfo.graphicsDeviceVendor.Contains("Intel"))
            {
                m_compressionType = CompressionType.DXT;
                return;
            }
            m_compressionType = (CompressionType)GetCompressionType();
            return;
        }
        m_compressionType = CompressionType.DXT;
    }
}
