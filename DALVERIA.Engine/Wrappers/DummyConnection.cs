namespace DALVERIA.Engine.Wrappers;

    /// <summary>
    /// Wrapper for the dummy connection used by DummyCommunication
    /// </summary>
    public sealed class DummyConnection : ConnectionWrapper
	{
		/// <summary>
		/// Single shared instance. The private constructor keeps it unique, so a reference
		/// comparison identifies dummy input.
		/// </summary>
		public static readonly DummyConnection Instance = new DummyConnection();


		private DummyConnection()
		{
		}


		public override string ToString()
		{
			return "DummyConnection";
		}
	}
