/*
 * Shares one real serial port among several virtual serial ports: bytes from a virtual port are
 * written to the real port, and replies from the real port go back to the virtual port whose
 * transfer is current. Ports are configured with SetRealPort and SetPort, then opened by Run and
 * closed by Stop. Only one DataTransfer is current at a time; the others keep buffering their
 * incoming bytes. A one-second timer advances the current transfer and, once IsComplete reports
 * true, drops it and makes another queued transfer current. Both DataReceived handlers and the
 * timer run under a lock on _transferQueue.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using System.IO.Ports;
using System.Timers;
using NLog;
using KKMCommon.Models;

namespace KKMLib.Logic
{
    class VirtualPortRedirector
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The transfer that owns the real port; replies from the real port are sent to its Port.
        /// </summary>
        private DataTransfer _currentDataTransfer;
        private SerialPort _realPort = new SerialPort();
        private Dictionary<int, SerialPort> _virtualPorts = new Dictionary<int, SerialPort>();
        /// <summary>
        /// Pending transfers keyed by the same id as _virtualPorts.
        /// </summary>
        private Dictionary<int, DataTransfer> _transferQueue = new Dictionary<int, DataTransfer>();

        /// <summary>
        /// Started in the constructor, so it ticks even before Run.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer(1000);

        public VirtualPortRedirector()
        {
            _timer.Elapsed += timer_Elapsed;
            _timer.Start();
        }

        public void Run()
        {
            // OpenPort throws if the real port cannot be opened, in which case IsRun stays false
            // and no handler is attached.
            if (!IsRun)
            {
                OpenPort(_realPort);
                _realPort.DataReceived += realPort_DataReceived;
                IsRun = true;

                foreach (KeyValuePair<int, SerialPort> kv in _virtualPorts)
                {
                    SerialPort port = kv.Value;
                    OpenPort(port);
                    port.DataReceived += virtualPort_DataReceived;
                }
            }
        }

        public void Stop()
        {
            if (IsRun)
            {
                _realPort.DataReceived -= realPort_DataReceived;
                _realPort.Close();

                foreach (KeyValuePair<int, SerialPort> kv in _virtualPorts)
                {
                    SerialPort port = kv.Value;
                    port.DataReceived -= virtualPort_DataReceived;
                    port.Close();
                }               

                IsRun = false;
            }
        }

        /// <summary>
        /// A blank name is ignored; an existing id keeps its SerialPort and only gets the new name
        /// and baud rate.
        /// </summary>
        public void SetPort(int id, string portName, int baudRate)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                return;
            }

            SerialPort port = null;
            _virtualPorts.TryGetValue(id, out port);
            if (port == null)
            {
                port = new SerialPort();
                _virtualPorts.Add(id, port);
            }

            SetPortName(port, portName, baudRate);
        }

        public void SetRealPort(string portName, int baudRate)
        {
            SetPortName(_realPort, portName, baudRate);
        }

        public bool IsRun
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads every available byte and appends it to this port's transfer. With no current
        /// transfer this one becomes current; only the current transfer has its time reset, and
        /// data from other ports stays buffered until their turn.
        /// </summary>
        private void virtualPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (_transferQueue)
            {
                SerialPort virtualPort = (SerialPort)sender;
                DataTransfer dataTransfer = GetDataTransferByPort(virtualPort);
                byte[] data = ReadPortData(virtualPort);
                dataTransfer.AddPortData(data);

                if (_currentDataTransfer == null)
                {
                    _currentDataTransfer = dataTransfer;
                }

                if (_currentDataTransfer == dataTransfer)
                {
                    _currentDataTransfer.resetTime();
                }

                CheckQueue();
            }
        }

        /// <summary>
        /// With no current transfer, the real port's bytes are left unread in its buffer.
        /// </summary>
        private void realPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (_transferQueue)
            {
                if (_currentDataTransfer != null)
                {
                    SendData(_currentDataTransfer.Port, ReadPortData(_realPort));
                    CheckQueue();
                }
            }
        }

        /// <summary>
        /// Recurses until the current transfer has no buffered data, writing each chunk from
        /// GetPortData to the real port.
        /// </summary>
        private void CheckQueue()
        {
            if (_currentDataTransfer != null && _currentDataTransfer.HasPortData)
            {
                SendData(_realPort, _currentDataTransfer.GetPortData());
                CheckQueue();
            }
        }

        private void SendData(SerialPort toPort, byte[] inData)
        {
            if (inData != null)
            {
                toPort.Write(inData, 0, inData.Length);
            }
        }

        /// <summary>
        /// Reads the BytesToRead snapshot; when it is 0 the result is an empty array.
        /// </summary>
        private byte[] ReadPortData(SerialPort port)
        {
            int numBytes = port.BytesToRead;
            byte[] inData = new byte[numBytes];

            port.Read(inData, 0, numBytes);
            return inData;
        }

        /// <summary>
        /// Each tick calls increaseTime on the current transfer. When it is complete it is removed
        /// and the first remaining entry in dictionary enumeration order, which is not defined,
        /// becomes current and has its buffered bytes flushed.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_transferQueue)
            {
                if (_currentDataTransfer != null)
                {
                    _currentDataTransfer.increaseTime();

                    if (_currentDataTransfer.IsComplete)
                    {
                        _transferQueue.Remove(_currentDataTransfer.portId);
                        _currentDataTransfer = null;
                        foreach (KeyValuePair<int, DataTransfer> kv in _transferQueue)
                        {
                            _currentDataTransfer = kv.Value;
                            CheckQueue();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any open failure is rethrown as a "port busy" message with the port name; the original
        /// exception is not kept.
        /// </summary>
        private void OpenPort(SerialPort port)
        {
            try
            {
                port.Open();
            }
            catch (Exception)
            {
                throw new Exception(string.Format("Порт {0} занят", port.PortName));
            }
        }

        /// <summary>
        /// Setting PortName on an open SerialPort throws InvalidOperationException, which is
        /// reported here with the same "port busy" message.
        /// </summary>
        private void SetPortName(SerialPort port, string portName, int baudRate)
        {           
            try
            {
                LoggerModel.Create(LogLevel.Info, string.Format("ККМ сервер - установлено имя порта: {0}, BaudRate: {1}", portName, baudRate), "");

                port.PortName = portName;
                port.BaudRate = baudRate;
            }
            catch (Exception)
            {
                throw new Exception(string.Format("Порт {0} занят", port.PortName));
            }            
        }

        /// <summary>
        /// Matches the sender to a configured id by PortName; with no match the key stays 0.
        /// Example: "COM5" registered as id 2 with no queued transfer yields a new DataTransfer
        /// with portId 2 added under key 2.
        /// </summary>
        private DataTransfer GetDataTransferByPort(SerialPort port)
        {
            DataTransfer dataTransfer = null;
            int portKey = 0;
            foreach (KeyValuePair<int, SerialPort> kv in _virtualPorts)
            {
                if (kv.Value.PortName == port.PortName)
                {
                    portKey = kv.Key;
                    _transferQueue.TryGetValue(portKey, out dataTransfer);
                    break;
                }
            }

            if (dataTransfer == null)
            {
                dataTransfer = new DataTransfer(port);
                dataTransfer.portId = portKey;
                _transferQueue.Add(portKey, dataTransfer);
            }

            return dataTransfer;
        }

        /// <summary>
        /// Copies the names returned by SerialPort.GetPortNames into a new list.
        /// </summary>
        public static List<String> GetAvailablePorts()
        {
            List<String> availablePorts = new List<String>();

            foreach (string s in SerialPort.GetPortNames())
            {
                availablePorts.Add(s);
            }

            return availablePorts;
         }
    }
}
