/*
 * Holds the application's fixed settings in one static ConstantParametersObject.
 * SetConstantsSetting stores a new copy of the object it is given. Other code reads it through
 * AppConstantParameters, which stays null until the first call.
 */
using System;

namespace KKMLib
{
	public static class AppConstantSettings
	{
		public static readonly String m_fiscalPrinterName = "Фискальный принтер";
		public static readonly String m_termoPrinter = "Термопринтер";

		private static ConstantParametersObject? _AppConstantParameters { get; set; }
		/// <summary>
		/// Read-only from outside; it can only be replaced through SetConstantsSetting.
		/// </summary>
		public static ConstantParametersObject? AppConstantParameters
		{
			get { return _AppConstantParameters; }
		}

		public static void SetConstantsSetting(ConstantParametersObject updateValue)
		{
			// Builds a new instance, so later changes to the caller's object do not reach the
			// stored one. The SocketServerAddress array is shared by reference, though, so changes
			// to its elements still show through.
			_AppConstantParameters = new ConstantParametersObject()
			{
				AutoUpdateUrl = updateValue.AutoUpdateUrl,
				OrderListUrl= updateValue.OrderListUrl,
				RabbitCheckUniq = updateValue.RabbitCheckUniq,
				GlobalTemplateCheck = updateValue.GlobalTemplateCheck,
				LoggerRabbitExchange = updateValue.LoggerRabbitExchange,
				LoggerRabbitCategory = updateValue.LoggerRabbitCategory,
				LoggerRabbitPartnerName = updateValue.LoggerRabbitPartnerName,
				MQ = updateValue.MQ,
				SocketServerAddress = updateValue.SocketServerAddress,
				SocketServerHTTPAddress = updateValue.SocketServerHTTPAddress,
				LoggingElasticRabbitMQ = updateValue.LoggingElasticRabbitMQ,
				LoggerRabbitKkmServer = updateValue.LoggerRabbitKkmServer,
				AutoUpdateLogin = updateValue.AutoUpdateLogin,
				AutoUpdatePass = updateValue.AutoUpdatePass,
				BaseAuth = updateValue.BaseAuth,
				AgentVersion = updateValue.AgentVersion
			};
		}
	}
}
