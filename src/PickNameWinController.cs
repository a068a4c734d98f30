/*
 * Collects and validates a player name in a popup. Init fills the labels, makes submitting the
 * field trim its text, and attaches a click handler to the OK button. That handler checks the name
 * and, if it is accepted, escapes it, stores it on both the pm and player ids, and closes the
 * popup.
 */
using UnityEngine;

public class PickNameWinController : MonoBehaviour
{
	public UILabel title;
	public GameObject okButton;
	public UILabel buttonLabel;
	public UIInput nameInput;
	public UILabel errorLabel;
	public Animation popAnimation;

	public void Init()
	{
		this.title.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("pick_name_title");
		this.buttonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("popup_ok");
		nameInput.defaultText = string.Empty;
		nameInput.value = string.Empty;
		nameInput.label.trueTypeFont = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
		nameInput.label.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("pick_name_default_text");
		// Submitting the field trims its value in place, so the OK checks then see the trimmed
		// text.
		nameInput.onSubmit.Add(new EventDelegate(delegate() { OnSubmit(nameInput.value); }));
		
		InputHandler input = okButton.AddComponent<InputHandler>();
		// Checks run in order: more than 2 characters after trimming, at most 20 characters
		// untrimmed, then the profanity check, and each failure shows its own error. For example,
		// "  ab  " fails the minimum because it trims to 2 characters.
		input.OnClickEventCallback += delegate() {
			DBG.AddEventHistory("pick name ok");
			if(nameInput.value.Trim().Length > 2) {
				if(nameInput.value.Length <= 20) {
					if(Util.ProfanityCheck(nameInput.value)) {
						// An exception from encoding or escaping is logged as a warning and
						// reported as a character error; since it happens before the assignments,
						// the stored name stays as it was.
						try {
							string nameStr = nameInput.value;
							System.Text.Encoding.UTF8.GetBytes(nameStr);
							
							// The stored name is the escaped form, not the raw input.
							nameStr = Util.EscapeStringValue(nameStr);
							nameStr = Util.UnicodeEscape(nameStr);	
		
		            		Main.GetInstance().pm.id.name = nameStr;
		            		Main.GetInstance().player.id.name = nameStr;
							
		            		Analytics.Platform.UserEvent(TagEnum.event_nameplayer);
							RailsMgr.Instance.OnPickNameWinClosed();
							
							// Clearing the field after a success means the popup opens empty next
							// time.
							nameInput.value = string.Empty;
							WinMgr.GetInstance().SetActiveAnimated(gameObject, false);
						}
		        		catch(System.Exception e) {
		        			DBG.Log(e.Message, DBG.LogSeverity.WARN);
							errorLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("pick_name_chars");
		        		}
					}
					else {
						errorLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("pick_name_rejected");
					}
				}
				else {
					errorLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("pick_name_max_chars");
				}
			}
			else {
				errorLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("pick_name_min_chars");
			}
		};
	}

	/// <summary>
	/// Any previous error is cleared first; empty or null input returns after that without changing
	/// the field.
	/// </summary>
	public void OnSubmit(string inputString)
	{
		errorLabel.text = string.Empty;
		if (string.IsNullOrEmpty(inputString))
		{
			return;
		}
		inputString = inputString.Trim();
		this.nameInput.value = inputString;
	}

	public void Show ()
	{
		WinMgr.GetInstance().SetActiveAnimated(gameObject, true);
	}
}
