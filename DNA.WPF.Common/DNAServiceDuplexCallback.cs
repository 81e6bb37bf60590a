/*
 * Client-side receiver for service-pushed messages; it forwards each message to a delegate
 * supplied at construction, or drops it.
 */
using System;

namespace DNA.WPF.Common
{
	public class DNAServiceDuplexCallback : IDNAServiceDuplexCallback
	{
		private Action<string> _messageCallback;
		public DNAServiceDuplexCallback(Action<string> messageCallback)
		{
			_messageCallback = messageCallback;
		}
		public void DisplayMessage(string message)
		{
			// A null delegate makes incoming messages be ignored instead of throwing.
			if (_messageCallback != null)
			{
				_messageCallback(message);
			}
		}
	}
}
