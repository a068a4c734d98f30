/*
 * Keeps, for one entity, a count of tends plus the message id and time of its pending speed-up
 * request, and converts that state to a string dictionary for saving and back again. Callers set
 * the count and the request fields independently. CancelCurrentSpeedUpRequest uses the stored id
 * and time, together with the owner's clan id as the room, to ask the server to delete the
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public class TendHelper {
	public class Data {
		public int m_numTends;
		public double m_lastSpeedUpRequestTime;
		public string m_currentmessageId;
	}

	private TendHelper.Data m_data;
	private EntityController ec;
	
	public TendHelper(EntityController ec) {
		this.ec = ec;
		this.m_data = new TendHelper.Data();
	}
	
	/// <summary>
	/// Clears local state only; a request message already sent stays on the server.
	/// </summary>
	public void ResetTends() {
		this.m_data.m_numTends = 0;
		this.m_data.m_lastSpeedUpRequestTime = 0.0;
		this.m_data.m_currentmessageId = null;
	}
	
	public int GetNumTends() {
		return this.m_data.m_numTends;
	}
	
	public void AddTend() {
		this.m_data.m_numTends++;
	}
	
	public string GetCurrentSpeedUpRequest() {
		return this.m_data.m_currentmessageId;
	}
	
	/// <summary>
	/// Does nothing when no request id is stored. It neither clears the id afterwards nor looks at
	/// the server's answer, so the stored id stays until SetCurrentSpeedUpRequest, ResetTends or
	/// LoadObject replaces it.
	/// </summary>
	public void CancelCurrentSpeedUpRequest() {
		if (this.m_data.m_currentmessageId != null) {
			SpeedUpRequestMessage speedUpRequestMessage = new SpeedUpRequestMessage();
			speedUpRequestMessage.message = new CoreMessage();
			speedUpRequestMessage.message.id = this.m_data.m_currentmessageId;
			speedUpRequestMessage.message.time = this.m_data.m_lastSpeedUpRequestTime;
			speedUpRequestMessage.message.type = CoreMessage.Type.SPEED_UP_REQUEST;
			speedUpRequestMessage.message.roomId = this.ec.pm.GetClanId();
			Main.GetInstance().GetServer().DeleteMessage(speedUpRequestMessage, delegate {});
		}
	}
	
	public void SetCurrentSpeedUpRequest(string messageId) {
		this.m_data.m_currentmessageId = messageId;
	}
	
	public void SetLastSpeedupRequestTime(double time) {
		this.m_data.m_lastSpeedUpRequestTime = time;
	}
	
	public double GetLastSpeedupRequestTime() {
		return this.m_data.m_lastSpeedUpRequestTime;
	}
	
	/// <summary>
	/// Values are saved as strings, the time in the invariant culture. The id key is left out when there is
	/// no request, and LoadObject relies on that.
	/// </summary>
	public object GetSaveObject() {
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		dictionary["m_numTends"] = this.m_data.m_numTends.ToString();
		dictionary["m_lastSpeedUpRequestTime"] = this.m_data.m_lastSpeedUpRequestTime.ToString(CultureInfo.InvariantCulture);
		if (this.m_data.m_currentmessageId != null) {
			dictionary["m_currentmessageId"] = this.m_data.m_currentmessageId.ToString();
		}
		return dictionary;
	}

	public void LoadObject(object obj) {
		Dictionary<string, object> dictionary = obj as Dictionary<string, object>;
		// Starts from a fresh Data, so any value the dictionary lacks stays zero or null. If
		// m_numTends is not stored as a string, nothing is read at all. A saved id of "0" is also
		// treated as no request.
		this.m_data = new Data();
		if (dictionary["m_numTends"] is string) {
			this.m_data.m_numTends = int.Parse((string)dictionary["m_numTends"]);
			this.m_data.m_lastSpeedUpRequestTime = Util.ParseSavedDouble((string)dictionary["m_lastSpeedUpRequestTime"]);
			object obj2;
			if (dictionary.TryGetValue("m_currentmessageId", out obj2)) {
				string text = (string)obj2;
				if (text != "0") {
					this.m_data.m_currentmessageId = text;
				}
			}
		}
	}
}
