/*
 * Response of the configuration compatibility check: one COMPATIBILITY_RESULT for the device, a
 * list of per-slave CompatibilitaSlave results, and the NorleVia entries held in
 * parametri_da_inviare.
 */
using System.Collections.Generic;
using WebService.Utilities;
using WebService.Models.WebClient.ConfigurazioneManage;
using DALVERIA.Talrilix;

namespace WebService.Models.WebClient.CheckCompatibilitaConfigurazione
{
	public class CheckCompatibilitaConfigurazioneDispResp
    {
        public UtilsConfigurations.COMPATIBILITY_RESULT compatibilita_dispositivo { get; set; }
        public List<CompatibilitaSlave> compatibilita_slaves { get; set; }
        public List<NorleVia> parametri_da_inviare { get; set; }
    }
}
