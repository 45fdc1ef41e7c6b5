/*
 * Response that carries only a 64-bit numeric result code in res_code.
 */
using System;

namespace WebService.Models.Dalveria
{
    public class DalveriaGenericResp
    {
        public Int64 res_code { get; set; }
    }
}
