/*
 * Carries one optional payload of any type, fixed once the message is built.
 */
namespace ManagerAPP.Messages
{
    public class DataAvailableMessage
    {
        public readonly object data;

        public DataAvailableMessage(object data = null)
        {
            this.data = data;
        }
    }
}
