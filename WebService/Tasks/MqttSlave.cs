
/*
 * Type code and name for one slave, looked up by slave id.
 */
namespace WebService.Tasks
{
    public class MqttSlave
    {
        public string tipo_slave { get; set; }
        public string nome_slave { get; set; }

        public MqttSlave()
        {
        }
    }
}
