/*
 * Shows a native store-rating prompt that can lead on to a feedback prompt. The store link is read
 * once, when the singleton is first built, from the platform config chosen by device model; if the
 * link is missing, empty or fails to load, both prompts do nothing. Accepting the rating prompt
 * opens the store link, and declining it opens the feedback prompt. Accepting feedback starts a
 * feedback email, and either feedback button then wipes the native prompts.
 */
using System;
using UnityEngine;
// THIS IS AN ANDROID ONLY CLASS UNLESS THERE IS A BOTH STORE [EITHER APPLE OR ANDROID] VERSION IN THE WORKS

//This class must be used to construct a call for the ShowGameReviewRatingPrompt() and handle ShowFeedbackPrompt() callbacks.


public class GameReviewRatingMgr
{
    private static GameReviewRatingMgr m_instance = null;

    private bool m_dataReady;
    private string m_storeLink;
    
    private enum Prompt_Type {GameReviewRating, FeedbackEmail};
    private Prompt_Type m_promptType;
    
    private GameReviewRatingMgr() {
        LoadConfigData();
    }

    /// <summary>
    /// Built on first access, which is also the only time the config is loaded.
    /// </summary>
    public static GameReviewRatingMgr instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new GameReviewRatingMgr();
            }
            return m_instance;
        }
    }

    void LoadConfigData()
    {
        // Cleared first so that any failure below leaves prompts disabled; only a non-empty link
        // enables them.
        m_dataReady = false;
        try {
            // The device model decides which platform entry in GameReviewRatingConfig supplies the
            // link.
            string os = SystemInfo.deviceModel.Contains("Amazon") ? "Kindle" : "Android";
            this.m_storeLink = GameReviewRatingConfig.GetPlatform(os).link;
            this.m_dataReady = this.m_storeLink != null && this.m_storeLink.Length > 0;
        } catch (Exception e) {
            DBG.Log(e.Message, DBG.LogSeverity.ERROR);
        }
    }

    /// <summary>
    /// Both entry points wipe any existing native prompts before showing their own.
    /// </summary>
    public void ShowGameReviewRatingPrompt() {
        NativeServices.WipeNativePrompts();
        ShowPrompt(Prompt_Type.GameReviewRating);
    }

    public void ShowFeedbackPrompt() {
        NativeServices.WipeNativePrompts();
        ShowPrompt(Prompt_Type.FeedbackEmail);
    }

    void ShowPrompt(Prompt_Type pType)
    {
        if (this.m_dataReady)
        {
            this.m_promptType = pType;
            bool isReviewPrompt = this.m_promptType == Prompt_Type.GameReviewRating;
            
            // The rating prompt's cancel action calls ShowFeedbackPrompt, which wipes this prompt
            // and shows the feedback one, so declining to rate always leads to the feedback
            // question.
            if (isReviewPrompt) {
                string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("game_review_rating_title");
                string message = Main.GetInstance().miscMessagesMgr.GetWithLoc("game_review_rating_message");
                string btnStoreReviewText = Main.GetInstance().miscMessagesMgr.GetWithLoc("game_review_rating_button_positive");
                string btnCancelText = Main.GetInstance().miscMessagesMgr.GetWithLoc("game_review_rating_button_negative");

                NativeServices.ShowNativeAlert(title, message, btnStoreReviewText, btnCancelText, () => { 
                    this.GameReviewRatingClicked(); 
                }, () => {
                    ShowFeedbackPrompt();
                }, false);
    
            } else {
                
                string title = Main.GetInstance().miscMessagesMgr.GetWithLoc("game_feedback_title");
                string message = Main.GetInstance().miscMessagesMgr.GetWithLoc("game_feedback_message");
                string btnStoreReviewText = Main.GetInstance().miscMessagesMgr.GetWithLoc("game_feedback_button_positive");
                string btnCancelText = Main.GetInstance().miscMessagesMgr.GetWithLoc("game_feedback_button_negative");

                NativeServices.ShowNativeAlert(title, message, btnStoreReviewText, btnCancelText, () => { 
                    this.FeedbackEmailClicked(); 
                    NativeServices.WipeNativePrompts();
                }, () => {
                    PromptCancelled(); 
                    NativeServices.WipeNativePrompts();
                }, false);
            }
        }
    }

    void PromptCancelled() {
    }

    void GameReviewRatingClicked() {
        Application.OpenURL(this.m_storeLink);
    }


    void FeedbackEmailClicked() {
        NativeServices.InitiateFeedbackEmail();
    }
}
