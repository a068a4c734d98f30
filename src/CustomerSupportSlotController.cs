/*
 * Fills one FAQ slot's question and answer labels and keeps its number, which the table's sorting
 * compares.
 */
using UnityEngine;

public class CustomerSupportSlotController : MonoBehaviour
{
	public int questionNumber;
	public UILabel questionLabel;
	public UILabel answerLabel;
	
	public void Init(int questionNumber, string question, string answer)
	{
		this.questionNumber = questionNumber;
		questionLabel.text = question;
		answerLabel.text = answer;
	}
}
