
/*
 * Holds one device record with its machine: names, type code, machine id and the progr numbers
 * sent in digital messages.
 */
namespace WebService.Tasks
{
    public class MqttDispositivo
    {
        public string nome_dispositivo { get; set; }
        public string tipo_dispositivo { get; set; }
        public int progr_dispositivo { get; set; }
        public long id_macchina { get; set; }
        public string nome_macchina { get; set; }
        public int progr_macchina { get; set; }

        public MqttDispositivo()
        {
        }
    }
}
