using System;

namespace KKMLib
{
	/// <summary>
	/// Keeps the mutable global ParametersObject and the events the library raises for
	/// notifications, saving and update checks. Update and UpdateParam change the parameters under
	/// one lock. UpdateParam then raises the save event outside that lock, passing the current
	/// parameters to whatever handler is subscribed.
	/// </summary>
	public static class AppSettings
	{
		/// <summary>
		/// Часовой пояс места расчета: смещение от UTC в часах (KkmPrint.TimeZone)
		/// </summary>
		public enum FnsTimeZone
		{
			Kali = 1,
			Kaliningradsk = 2,
			Samara = 4,
			Ekaterinburg = 5,
			Omsk = 6,
			Krasnoyarsk = 7,
			Irkutsk = 8,
			Jakutsk = 9,
			Vladivostok = 10,
			Srednekanlysk = 11,
			Camchatka = 12
		}

		public static ParametersObject? m_globalParameters { get; set; }

		public static ParametersObject? GlobalParameters
		{
			get { return m_globalParameters; }
		}

		public static void SetGlobalParameters(ParametersObject parameters)
		{
			m_globalParameters = parameters;
		}

		/// <summary>
		/// Global parameters must already be set; this writes into the existing object under the
		/// settings lock.
		/// </summary>
		public static void SetInpassTerminalId(string a_value)
		{
			lock (m_lockSettings)
			{
				m_globalParameters.InpassTerminalId = a_value;
			}
		}

		public static void SaveGlobalParameters()
        {
			d_KKMLibSaveParametersEvent?.Invoke(GlobalParameters);
		}

		/// <summary>
		/// Replaces the whole object under the settings lock, unlike SetGlobalParameters, which
		/// assigns without locking.
		/// </summary>
		public static void Update(ParametersObject a_newValue)
		{
			lock (m_lockSettings)
			{
				SetGlobalParameters(a_newValue);
			}
		}

		/// <summary>
		/// The action gets the live object, so its edits apply in place. Saving happens after the
		/// lock is released, so a save handler that calls back into these methods does not wait on
		/// it.
		/// </summary>
		public static void UpdateParam(Action<ParametersObject> updateAction, bool save = true)
		{
			lock (m_lockSettings)
			{
				updateAction(m_globalParameters);
			}
			
			if (save)
			{
				SaveGlobalParameters();
			}
		}

		static object m_lockNotify = new object();
		static object m_lockSettings = new object();

		#region event
		public static event EventShowNotifyKKMLib d_KKMLibNotifyEvent;
		public static event EventSaveParametersKKMLib d_KKMLibSaveParametersEvent;
		public static event EventUpdateCheckKKMLib d_KKMLibUpdateCheckEvent;
		/// <summary>
		/// An empty text is ignored. The notify lock makes handlers run one message at a time even
		/// when callers are on different threads.
		/// </summary>
		public static void QueueNotifyHandler(String a_text)
		{
			if (a_text == "")
			{
				return;
			}
			lock (m_lockNotify)
			{
				d_KKMLibNotifyEvent?.Invoke(a_text);
			}
		}
		#endregion event

		/// <summary>
		/// Any exception thrown by a subscriber is swallowed, so a failed update check never
		/// reaches the caller.
		/// </summary>
		public static void RequestUpdateCheck()
        {
            try
            {
				d_KKMLibUpdateCheckEvent?.Invoke();
            }
            catch
            {
            }
        }
	}
}
