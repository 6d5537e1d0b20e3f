using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace KKMAgent.Tests
{
    /// <summary>
    /// The central system's side of RabbitMQ: publishes tasks, reads what the agent publishes.
    /// </summary>
    public sealed class Broker : IDisposable
    {
        private readonly IConnection _Connection;
        private readonly IModel _Channel;

        public Broker()
        {
            _Connection = new ConnectionFactory { Uri = new Uri("amqp://guest:guest@localhost:5672/") }.CreateConnection();
            _Channel = _Connection.CreateModel();
        }

        public void Publish(string exchange, string routeKey, object message)
        {
            var body = Encoding.UTF8.GetBytes(message as string ?? JsonConvert.SerializeObject(message));
            _Channel.BasicPublish(exchange, routeKey, null, body);
        }

        /// <summary>
        /// A queue of the test's own bound to what the agent publishes
        /// </summary>
        public string Listen(string exchange, string routeKey)
        {
            var queue = _Channel.QueueDeclare("", false, true, true).QueueName;
            _Channel.QueueBind(queue, exchange, routeKey);
            return queue;
        }

        public string Receive(string queue, int timeoutMs = 30000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < until)
            {
                var result = _Channel.BasicGet(queue, true);
                if (result != null)
                {
                    return Encoding.UTF8.GetString(result.Body);
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("No message in " + queue);
        }

        public uint Count(string queue) => _Channel.MessageCount(queue);

        public void Dispose()
        {
            _Channel.Close();
            _Connection.Close();
        }
    }
}
