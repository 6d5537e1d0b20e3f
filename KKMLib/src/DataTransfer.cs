/*
 * Wraps a serial port with a locked first-in-first-out queue of received byte chunks and a tick
 * counter. Callers reset the counter and advance it one tick at a time; IsComplete turns true once
 * it reaches TIME_COMPLETE (5).
 */
using System.Collections.Generic;
using System.IO.Ports;

internal class DataTransfer
{
	public SerialPort Port { get; set; }

	public int portId;

    public void resetTime()
    {
        _currentTime = 0;
    }

    public void increaseTime()
    {
        _currentTime++;
    }

    public bool IsComplete => _currentTime >= TIME_COMPLETE;

	private readonly List<byte[]> _portData = new List<byte[]>();

	public DataTransfer(SerialPort p)
	{
		this.Port = p;
	}

	public void AddPortData(byte[] portData)
	{
		lock (_portData)
		{
			_portData.Add(portData);
		}
	}

	/// <summary>
	/// Takes the oldest chunk and removes it under the lock; an empty queue gives a zero-length
	/// array rather than null.
	/// </summary>
	public byte[] GetPortData()
	{
		lock (_portData)
		{
			if (HasPortData)
			{
				byte[] res = _portData[0];
				_portData.RemoveAt(0);
				return res;
			}

			return new byte[0];
		}
	}

	public bool HasPortData => _portData.Count > 0;

	public const int TIME_COMPLETE = 5;
	private int _currentTime;
}
