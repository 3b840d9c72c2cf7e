/*
 * Plain property holder for a user's ID, name and password text.
 */
namespace Nature.Model
{
    public class USERINFO
    {
        public int UserID { get; set; }
        public string Name { get; set; }
        public string Pwd { get; set; }
    }
}
