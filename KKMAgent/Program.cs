/*
 * Starts the agent as a console process: it loads the XML settings file, gives the constant and
 * changeable parameter sets to the library, sets up logging, creates DeviceManager and Agent, and
 * then blocks until Ctrl+C. DeviceManager and Agent refer to each other, so the agent is built
 * from the manager and then set back into it before either Init runs. Changed parameters that the
 * library saves are written back into the same file, so they survive restarts.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using KKMCommon.Models;
using KKMLib;
using KKMLib.Logic;
using KKMLib.OrderList;
using KKMLib.Printer;
using NLog;

namespace KKMAgent
{
    /// <summary>
    /// ККМ агент: читает настройки, запускает DeviceManager и Agent и работает до остановки (Ctrl+C или завершение процесса)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first command-line argument, if given, is the settings path; otherwise
            // settings.xml next to the executable is used. The full path is kept because the save
            // handler writes back to it.
            var settingsPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"));
            var serializer = new XmlSerializer(typeof(ParametersConfig));
            ParametersConfig config;
            using (var reader = File.OpenText(settingsPath))
            {
                config = (ParametersConfig)serializer.Deserialize(reader);
            }

            AppConstantSettings.SetConstantsSetting(config.ConstantParameters);
            AppSettings.SetGlobalParameters(config.ChangedParameters);
            // Each save reserializes the whole config, constant part included, and overwrites the
            // file that was read above.
            AppSettings.d_KKMLibSaveParametersEvent += parameters =>
            {
                config.ChangedParameters = parameters;
                using var writer = File.CreateText(settingsPath);
                serializer.Serialize(writer, config);
            };
            AppSettings.d_KKMLibNotifyEvent += text => Console.WriteLine("Уведомление: " + text);

            var constants = config.ConstantParameters;
            if (config.LoggerElastic)
            {
                LoggerTarget.SetSetting(constants.LoggerRabbitKkmServer, constants.LoggerRabbitExchange, constants.LoggerRabbitCategory, constants.LoggerRabbitPartnerName, config.ChangedParameters.AgentId);
            }
            // The custom target is registered before NLog.config is loaded, so the configuration
            // can refer to it by the name LoggerTarget.
            LogManager.Setup().SetupExtensions(s => s.RegisterTarget<LoggerTarget>("LoggerTarget"));
            LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.config"));

            LoggerModel.Create(LogLevel.Info, $"ККМ агент - запуск, настройки: {settingsPath}");
            TemplateHelper.InitializationTemplates();

            var deviceManager = new DeviceManager();
            var agent = new Agent(deviceManager);
            deviceManager.SetAgent(agent);
            deviceManager.CheckPrintComplete += (o, e) => agent.PrintChekLog(e.Order, e.FD);

            var agentId = AppSettings.GlobalParameters.AgentId;
            deviceManager.Init();
            agent.Init(agentId);
            OrderListManager.StartUpdateTimer(agentId);
            LoggerModel.Create(LogLevel.Info, $"ККМ агент - запущен: {agentId}");

            var stop = new ManualResetEvent(false);
            // Setting e.Cancel stops the runtime from ending the process on Ctrl+C, so the
            // shutdown steps after WaitOne still run.
            Console.CancelKeyPress += (o, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();

            LoggerModel.Create(LogLevel.Info, "ККМ агент - остановка");
            agent.Stop();
            deviceManager.Dispose();
            LogManager.Shutdown();
            // соединение RabbitMQ держит рабочие потоки: завершаем процесс явно
            Environment.Exit(0);
            return 0;
        }
    }
}
