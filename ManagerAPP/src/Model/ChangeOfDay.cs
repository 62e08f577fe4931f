/*
 * Response body whose data carries a single change-of-day value as text.
 */
namespace ManagerAPP
{
    public class ChangeOfDayDTO : BaseDTO
    {
        public Data data { get; set; }

        public class Data
        {
            public string changeofday { get; set; }
        }
    }
}
