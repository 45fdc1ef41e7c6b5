
/*
 * One variable definition: description, a representation id choosing text or number, and the send
 * flag.
 */
namespace WebService.Tasks
{
    public class MqttVariabile
    {
        public string descrizione_variabile { get; set; }
        public int id_rappresentazione { get; set; }
        public int flag_invio_mqtt { get; set; }

        public MqttVariabile()
        {
        }
    }
}
