/*
 * Drives a loading screen: it shows a random age-filtered tip and background image, and a progress
 * bar estimated from timed steps. The bar is the sum of completed-step estimates plus the capped
 * elapsed time of running steps, divided by a registered total. A fake mode instead adds frame
 * time and fires a callback once the total is reached. A secondary mode shows an explicit progress
 * value until it reaches 1.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class LoadingWinController : MonoBehaviour 
{
    class LoadingStep
    {
        public string step;
        public float estimatedTime;
        /// <summary>
        /// Main.getTime value taken when the step started; Update uses it to measure how long the
        /// step has been running.
        /// </summary>
        public double timeStarted;

        public LoadingStep(string step, float estimatedTime, double timeStarted)
        {
            this.step = step;
            this.estimatedTime = estimatedTime;
            this.timeStarted = timeStarted;
        }
    }

    public UISlider progressBar;
    public UILabel tipLabel;
    public UITexture loadingImage;
    public GameObject hiddenPanel;
    public GameObject progPanel;

    /// <summary>
    /// Non-null only in fake mode; it is called once and then cleared.
    /// </summary>
    Action m_fakeCallback = null;
    float m_totalTime;
    /// <summary>
    /// Time already counted toward the bar: frame time in fake mode, plus the estimates of finished
    /// steps.
    /// </summary>
    float m_realTime;
    Dictionary<string, LoadingStep> m_loadingSteps = new Dictionary<string, LoadingStep>();

    bool m_secondary = false;
    float m_secondaryProgress = 0f;

    public void OnEnable()
    {
        // A lighter GC routine is used during the FTUE battle load screen; every other load screen
        // uses the general one.
        bool ftue = Main.GetInstance().pm != null && Main.GetInstance().pm.IsInFTUE();
        if (ftue)
            Main.GCForFtueBattleLoadScreen();
        else
            Main.GCForAllLoadScreens();
        progressBar.value = 0;
        LoadToolTipWithImage();
        hiddenPanel.SetActive(true);
    }

    public void ShowBackgroundContent(bool bl)
    {
        hiddenPanel.SetActive(bl);
    }

    public void ShowProgBar(bool bl)
    {
        progPanel.SetActive(bl);
    }

    public void OnDisable()
    {
    }

    public void Update()
    {
        if (m_fakeCallback != null)
        {
            m_realTime += Time.deltaTime;
            // The callback fires on the first frame where the accumulated time reaches the total,
            // and is then nulled so it runs only once.
            if (m_realTime >= m_totalTime)
            {
                m_fakeCallback();
                m_fakeCallback = null;
            }
        }

        if (!m_secondary)
        {
            float tempTime = m_realTime;
            foreach (var step in m_loadingSteps.Values)
                tempTime += Math.Min(step.estimatedTime, (float)(Main.getTime() - step.timeStarted));
            // The floor of 0.0001 keeps the bar from showing as fully empty.
            progressBar.value = Math.Max(tempTime / m_totalTime, 0.0001f);
        }
        else
        {
            progressBar.value = Math.Max(m_secondaryProgress, 0.0001f);
        }
    }

    public void ShowFakeLoadingBar(float totalTime, Action callback)
    {
        // Starting fake mode drops any pending steps, so only frame time fills the bar.
        m_loadingSteps.Clear();
        m_fakeCallback = callback;
        m_totalTime = totalTime;
        m_realTime = 0;
    }

    public void RegisterLoadingBar(float totalTime)
    {
        DBG.Log("Registering loading bar", DBG.LogSeverity.INFO);
        m_loadingSteps.Clear();
        m_fakeCallback = null;
        float multiplyer = 1;
        // SD asset quality gets 1.5 times the registered total time; for example, 20 becomes 30.
        if (ScalabilityMgr.GetAssetQuality() == AssetQuality.SD)
            multiplyer = 1.5f;
        m_totalTime = totalTime * multiplyer;
        m_realTime = 0;
    }

    public void SetSecondaryProgress(float progress)
    {
        m_secondary = true;
        m_secondaryProgress = progress;
        // A value of 1 or more ends secondary mode, so Update goes back to the step-based
        // estimate.
        if (progress >= 1f)
            m_secondary = false;
    }

    public void StartLoadingStep(string step, float time)
    {
        // A repeated id is ignored and logged, and the original start time is kept.
        if (!m_loadingSteps.ContainsKey(step))
            m_loadingSteps.Add(step, new LoadingStep(step, time, Main.getTime()));
        else
            DBG.Log("Loading step with step id " + step + " already exists", DBG.LogSeverity.WARN);
    }

    public void FinishLoadingStep(string step)
    {
        if (m_loadingSteps.ContainsKey(step))
        {
            LoadingStep ls = m_loadingSteps[step];
            // The step's estimate is banked, not its real duration, so a slow step jumps back to
            // its estimate and a fast one jumps ahead.
            m_realTime += ls.estimatedTime;
            m_loadingSteps.Remove(step);
        }
        else
            DBG.Log("Loading step " + step + " does not exist", DBG.LogSeverity.WARN);
    }

    public void SetTooltip(string txt)
    {
        tipLabel.text = txt;
    }

    public void LoadToolTip()
    {
        if (Main.GetInstance().m_configLoaded)
        {
            // The age is read as a string with default "0"; int.Parse throws if the stored value
            // is not an integer.
            int age = int.Parse(IOUtil.ReadValueFromLocalProfile("age", "0"));
            List<string> tipLabelOptions = new List<string>();
            foreach (LoadingTipConfig loadingTip in Main.gameConfig.loadingTips)
            {
                // Both age bounds are inclusive.
                if (age >= loadingTip.minAge && age <= loadingTip.maxAge)
                {
                    tipLabelOptions.Add(loadingTip.GetText());
                }
            }
            if (tipLabelOptions.Count < 1)
            {
                tipLabel.text = string.Empty;
            }
            else
            {
                int randNum = UnityEngine.Random.Range(0, tipLabelOptions.Count);
                tipLabel.text = tipLabelOptions[randNum];
            }
            // The label object is deactivated and reactivated so its enable callbacks run again
            // with the new text.
            tipLabel.gameObject.SetActive(false);
            tipLabel.gameObject.SetActive(true);
        }
    }

    public void LoadToolTipWithImage()
    {
        if (Main.GetInstance().m_configLoaded)
        {
            int age = int.Parse(IOUtil.ReadValueFromLocalProfile("age", "0"));
            List<KeyValuePair<string, string>> tipsWithImage = new List<KeyValuePair<string, string>>();
            foreach (LoadingTipConfig loadingTip in Main.gameConfig.loadingTips)
            {
                if (age >= loadingTip.minAge && age <= loadingTip.maxAge)
                {
                    tipsWithImage.Add(new KeyValuePair<string, string>(loadingTip.GetText(), loadingTip.image));
                }
            }
            // Returns before loading an image, so the previous background texture stays when no
            // tip matches.
            if (tipsWithImage.Count < 1)
            {
                tipLabel.text = string.Empty;
                return;
            }
            int randNum = UnityEngine.Random.Range(0, tipsWithImage.Count);
            var tip = tipsWithImage[randNum];
            tipLabel.text = tip.Key;
            string imageName = tip.Value;
            // An empty image name falls back to "loadingBackground".
            if (imageName == string.Empty)
                imageName = "loadingBackground";
            LoadImage(imageName);
        }
    }

    void LoadImage(string name)
    {
        if (Main.GetInstance().m_configLoaded)
        {
            // The resource path is "UI/Source/" followed by the name, with ".png" passed
            // separately to Util.LoadResource.
            string loadPath = String.Format("UI/Source/{0}", name);
            Texture temp = Util.LoadResource<Texture>(loadPath, ".png");
            loadingImage.mainTexture = temp;
        }
    }
}
