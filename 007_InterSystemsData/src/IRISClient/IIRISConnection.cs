namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// What the message streams of the object bindings need from their connection: message
	/// logging, input redirection and server error handling.
	/// </summary>
	internal interface IIRISConnection
	{
		bool IsLoggingMessages();
		void LogDataSent(byte[] buffer, int offset, int count);
		void LogDataReceived(byte[] buffer, int offset, int count);
		void GetAndSendRedirectedInput();
		void MarkClosed();
		void ThrowServerError(int errCode);
		void IgnoreServerResponse();
		string MsgGetSrvError(int errCode);
	}
}
