// Stand-in for Opmind's pole display driver: a customer display on a serial port
using System;
using System.IO.Ports;

namespace Opmind.Hardware.PoleDisplay
{
	public class PoleDisplay
	{
		readonly SerialPort Port;

		public PoleDisplay (string port, int baudRate, Parity parity, int dataBits) {
			Port = new SerialPort(port, baudRate, parity, dataBits);
		}

		public bool OpenDevice () {
			try {
				Port.Open();
				return true;
			} catch (Exception) {
				return false;
			}
		}

		// Sends the display's clear code (form feed)
		public void ClearDisplay () {
			if (Port.IsOpen) {
				Port.Write(new byte[] { 0x0C }, 0, 1);
			}
		}
	}
}
