/*
 * Shows a popup naming a collectible and a message stored by Init and read when the object is
 * enabled, then destroys its own game object when its animation reports it has finished.
 */
using System;
using UnityEngine;

public class CollectiblePopWin : MonoBehaviour
{
		public UILabel messageLabel;
		public UILabel itemLabel;
		public UISprite sprite;
		private TagEnum m_type;
		private string m_message;

		public void Init(TagEnum type, string message)
		{
				m_type = type;
				m_message = message;
			
		}

		public void OnEnable()
		{
				string name = CollectibleConfig.Get(m_type).GetDisplayName();
				this.messageLabel.text = m_message;
				this.itemLabel.text = name;
				this.sprite.SetUISpriteNameUsingXmlId(m_type.ToString());
		}
	
		public void OnAnimFinished()
		{
		
				UnityEngine.Object.Destroy(this.gameObject);
		}
}
