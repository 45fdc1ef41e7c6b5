/*
 * Pairs a slave identifier string with an array of WsParam entries.
 */
namespace WebService.Models.Dalveria
{
	public struct WsSlaveParameters
	{
		public string slaveId;
		/// <summary>
		/// Null in a default-constructed instance, since struct fields start unset.
		/// </summary>
		public WsParam[] parameters;
	}
}
