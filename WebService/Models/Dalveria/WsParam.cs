/*
 * Value-type pair that holds a parameter id string and its value string.
 */
using DALVERIA.Talrilix;

namespace WebService.Models.Dalveria
{
    public struct WsParam
    {
        public string parId { get; set; }
        public string parValue { get; set; }
    }
}
