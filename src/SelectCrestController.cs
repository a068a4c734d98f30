/*
 * Builds a picker of alliance crests and tracks which one is chosen. Init sets the localized title
 * and button texts, then InitItems creates one slot per crest id up to GlobalVars.allianceCrestID.
 * Each slot gets a sprite and a click handler, and the first slot becomes the default preview.
 * Clicking a slot calls SetPreview, which updates both preview sprites, previewId and
 * selectedCrestId.
 */
using UnityEngine;

using Zaltezo;

public class SelectCrestController : MonoBehaviour
{
    public GameObject confirmButton;
    public UILabel titleLabel;
    public UILabel confirmButtonLabel;

    public string previewId;
    public UISprite previewSprite;
    public UISprite preview2Sprite;

    public int selectedCrestId;

    public UIGrid crestItems;
    public GameObject crestSlotContainer;
    public GameObject crestSlot;

    public SelectCrestController() {}

    public void Init() {
        titleLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_select_crest_title");
        confirmButtonLabel.text = Main.GetInstance().miscMessagesMgr.GetWithLoc("alliance_select_crest_button");

        InitItems();
    }

    public void InitItems() {
        bool first_pick = false;
        // Clears the grid's existing children before the slots are built.
        Util.DestroyChildren(crestItems.gameObject);

        for (int i = 0; i < GlobalVars.allianceCrestID; i++) {
            GameObject child = NGUITools.AddChild(crestSlotContainer, crestSlot);
            child.name = "AllianceSlot" + i;

            SelectCrestSlotController item = child.AddComponent<SelectCrestSlotController>();
            if (item != null) {
                item.Init();
                InputHandler inputHandler = item.gameObject.AddComponent<InputHandler>();
                item.frontSprite = child.transform.FindChild("FrontSprite").gameObject.GetComponent<UISprite>();

                // Crest i maps to sprite id alliance_crest_i, e.g. alliance_crest_0 for the first
                // slot; the same id is used for the slot sprite and the preview.
                string crestMatId = "alliance_crest_" + i;
                item.spriteID = crestMatId; 

                item.frontSprite.SetUISpriteNameUsingXmlId(crestMatId);

                // The handler is built in a separate method so the closure captures that call's
                // crestName and crestId instead of the shared loop variable.
                AddNodeClickHandler(inputHandler, item.spriteID, i);

                //set the default if first pic
                if (first_pick == false) {
                    SetPreview(item.spriteID, i);
                    first_pick = true;
                }                
            }

            child.SetActive(true);
        }

        // Asks the grid to lay out its children again.
        crestItems.repositionNow = true;
    }

    private void AddNodeClickHandler(InputHandler nodeIH, string crestName, int crestId) {
        nodeIH.OnClickEventCallback += delegate() {
            Debug.Log(crestName + " " + crestId);
            SetPreview(crestName, crestId);
        };
    }

    public void SetPreview(string sName, int crestId) {
        previewSprite.SetUISpriteNameUsingXmlId(sName);
        preview2Sprite.SetUISpriteNameUsingXmlId(sName);
        previewId = sName;
        selectedCrestId = crestId;
    }

    public void Close() {}
}
