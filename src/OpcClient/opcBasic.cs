using System.Collections;

namespace OpcClient
{
	/// <summary>
	/// The registered OPC servers, each an opcServerReadWriteClass.
	/// </summary>
	public class opcBasic
	{
		public static ArrayList arrOpcServer = new ArrayList();
	}

	/// <summary>
	/// One registered OPC server entry.
	/// </summary>
	public class opcServerReadWriteClass
	{
		public string serverName = "";
		public string accessName = "";
		/// <summary>Delay between two writes to the server, in milliseconds.</summary>
		public int writeDelay = 0;
	}
}
