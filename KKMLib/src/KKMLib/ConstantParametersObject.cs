/*
 * A plain bag of string and flag settings with no behaviour.
 * AppConstantSettings.SetConstantsSetting copies every property of it one by one, and
 * ParametersConfig holds one of these objects.
 */
namespace KKMLib
{
	// используется через AppConstantParameters.
	public class ConstantParametersObject
	{
		public string AutoUpdateUrl { get; set; }
		public string OrderListUrl { get; set; }
		public string RabbitCheckUniq { get; set; }
		public string GlobalTemplateCheck { get; set; }
		public string LoggerRabbitExchange { get; set; }
		public string LoggerRabbitCategory { get; set; }
		public string LoggerRabbitPartnerName { get; set; }
		public string MQ { get; set; }
		/// <summary>
		/// The only array property; a copy made by SetConstantsSetting still shares this array with
		/// its source.
		/// </summary>
		public string[] SocketServerAddress { get; set; }
		public string SocketServerHTTPAddress { get; set; }
		public string LoggingElasticRabbitMQ { get; set; }
		public bool LoggerRabbitKkmServer { get; set; }
		public string AutoUpdateLogin { get; set; }
		public string AutoUpdatePass { get; set; }
		public string BaseAuth { get; set; }
		public string AgentVersion { get; set; }
	}
}
