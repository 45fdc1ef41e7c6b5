namespace DALVERIA.Engine.Wrappers;

    /// <summary>
    /// Base class for the connections from which the input data come
    /// </summary>
    public abstract class ConnectionWrapper
	{
		/// <summary>
		/// Invoked when the connection is removed from the ConnectionsMap
		/// </summary>
		public virtual void OnRemoveFromMap()
		{
		}
	}
