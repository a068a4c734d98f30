/*
 * Two NGUI behaviours for a dialogue panel. SpriteMatchTextLength stretches a sliced sprite's
 * vertical scale to fit a label's height on every GUI pass. TalkingHeadsController runs the panel
 * itself: Init wires the close and continue buttons, Show swaps the label text with a fade, and
 * the remaining methods toggle the panel and its continue button.
 */
using UnityEngine;


public class SpriteMatchTextLength : MonoBehaviour
{
    public UILabel textToMatch;

    public UISprite slicedTexture;
    public float yOffset;

    private void OnGUI()
    {
        var textScale = this.textToMatch.transform.localScale;
        var textRelativeSize = this.textToMatch.relativeSize;

        var textureScale = this.slicedTexture.transform.localScale;

        // The height is the label's scaled text height plus a fixed margin. For example, a label y
        // scale of 20, a relativeSize.y of 3 and a yOffset of 10 give 20 * 3 + 10 = 70.
        textureScale.y = textScale.y * textRelativeSize.y + yOffset;
        this.slicedTexture.transform.localScale = textureScale;

        Debug.Log(textureScale.y);
    }
}

public class TalkingHeadsController : MonoBehaviour
{
    public GameObject headSprite;
    public GameObject closeButton;
    public UILabel textLabel;
    public GameObject continueButton;
    public UILabel continueButtonLabel;

    public void Init()
    {
        var inputHandler = closeButton.AddComponent<InputHandler>();
        // The close button hides the whole panel, not just itself.
        inputHandler.OnClickEventCallback += ()=> { this.gameObject.SetActive(false); };
        closeButton.SetActive(false);
        // The continue button forwards the click to RailsMgr, passing the button object so the
        // receiver can tell which element was clicked.
        continueButton.AddComponent<InputHandler>().OnClickEventCallback += ()=> { RailsMgr.Instance.OnUIClick(continueButton); };
    }

    public void Show(string talkingHeadText, bool clearOldText = false)
    {
        if(clearOldText)
            textLabel.text = string.Empty;

        // The prefix is added before the comparison below, so the label's stored text, which also
        // carries it, can match. A repeated Show with the same text then causes no fade.
        talkingHeadText = "[343342]" + talkingHeadText;

        this.gameObject.SetActive(true);
        if (!textLabel.text.Equals(talkingHeadText))
        {
            // The new text is set only after the fade-out finishes, and then faded back in. With
            // clearOldText the label is empty, so this branch always runs.
            Util.FadeOut(textLabel, 0.25F, () =>
            {
                textLabel.text = talkingHeadText;
                Util.FadeIn(textLabel, 0.25F);
            });
        }
    }

    public void Hide()
    {
        this.gameObject.SetActive(false);
    }

    public void ShowContinueButton()
    {
        continueButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("action_continue");
        continueButton.gameObject.SetActive(true);
    }

    public void HideContinueButton()
    {
        continueButton.gameObject.SetActive(false);
    }
}
