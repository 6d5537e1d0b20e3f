using System;
using System.Reflection;
using System.Threading;
using KKMCommon.Manager;
using RabbitMQ.Client;
using Xunit;

namespace KKMAgent.Tests
{
    /// <summary>
    /// The RabbitMQ message manager the agent's queue mode runs on
    /// </summary>
    public class MessageManagerTests
    {
        private const string Mq = "amqp://guest:guest@localhost:5672/";

        [Fact]
        public void Transaction_PublishesOnCommit()
        {
            using var broker = new Broker();
            var routeKey = Guid.NewGuid().ToString("N");
            var queue = broker.Listen("PrintCheck", routeKey);
            using var manager = new MessageManager(Mq);

            manager.BeginTransaction();
            manager.SendMessage("PrintCheck", routeKey, new { Text = "в транзакции" });
            Assert.Equal(0u, broker.Count(queue));
            manager.Commit();
            Assert.Contains("в транзакции", broker.Receive(queue));

            // a transaction whose channel the broker closed is disposed without an error
            manager.SendMessage("no-such-exchange-" + routeKey, routeKey, new { });
            Assert.ThrowsAny<Exception>(() => manager.Commit());
            manager.Dispose();
        }

        [Fact]
        public void MessageThatIsNotJson_IsDropped_NotRequeued()
        {
            using var broker = new Broker();
            var queue = "not-json-" + Guid.NewGuid().ToString("N");
            var manager = new MessageManager(Mq);
            manager.CreateAndBindQueue(queue, "PrintCheck", queue);
            manager.SubscribeQueue<object>(queue, x => true);
            broker.Publish("PrintCheck", queue, "not json");
            Thread.Sleep(2500);
            manager.Dispose();
            Thread.Sleep(500);

            Assert.Equal(0u, broker.Count(queue));
        }

        [Fact]
        public void CallbackHandler_ThatThrowsAfterAcknowledging_KeepsTheSubscription()
        {
            using var broker = new Broker();
            var queue = "acked-" + Guid.NewGuid().ToString("N");
            var received = new System.Collections.Concurrent.BlockingCollection<string>();
            using var manager = new MessageManager(Mq);
            manager.CreateAndBindQueue(queue, "PrintCheck", queue);
            manager.SubscribeQueueCallback<string>(queue, (x, cb) =>
            {
                cb(true);
                received.Add(x);
                throw new InvalidOperationException("после подтверждения");
            });

            broker.Publish("PrintCheck", queue, "\"первое\"");
            Assert.True(received.TryTake(out _, 10000));
            Thread.Sleep(2000);
            broker.Publish("PrintCheck", queue, "\"второе\"");
            Assert.True(received.TryTake(out var second, 10000));
            Assert.Equal("второе", second);
        }

        [Fact]
        public void UniqQueue_HeldByAnotherConnection_IsRefused_AndTheManagerKeepsWorking()
        {
            var queue = "UniqQueue_test-" + Guid.NewGuid().ToString("N");
            using var holder = new MessageManager(Mq);
            Assert.True(holder.CheckUniqQueue(queue));

            // another agent: a connection of its own
            using var other = new MessageManager("amqp://guest:guest@localhost:5672/%2F");
            Assert.False(other.CheckUniqQueue(queue));
            other.SendMessage("PrintCheck", queue, new { }, true);
        }

        [Fact]
        public void DisposedManager_DoesNotSubscribeAgain_AfterAReconnect()
        {
            var mq = "amqp://guest:guest@localhost";
            var queue = "disposed-" + Guid.NewGuid().ToString("N");
            var received = 0;
            var manager = new MessageManager(mq);
            manager.CreateAndBindQueue(queue, "PrintCheck", queue);
            manager.SubscribeQueue<object>(queue, x => { received++; return true; });
            manager.Dispose();

            // the shared connection drops and is made again
            var type = typeof(MessageManager).Assembly.GetType("KKMCommon.Manager.ConnectionManager");
            var connectionManager = type.GetMethod("GetOrConnect").Invoke(null, new object[] { new[] { mq } });
            var reconnected = new ManualResetEventSlim();
            type.GetEvent("Reconnected").AddEventHandler(connectionManager, new EventHandler((o, e) => reconnected.Set()));
            ((IConnection)type.GetField("_Connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connectionManager)).Abort();
            Assert.True(reconnected.Wait(30000));

            using var broker = new Broker();
            broker.Publish("PrintCheck", queue, new { });
            Thread.Sleep(1000);
            Assert.Equal(0, received);
            Assert.Equal(1u, broker.Count(queue));
        }
    }
}
