/*
 * Pairs a named appcast choice with its URL, joined into one display string.
 */
namespace home_file_manager
{
    public class DevToolAppcastItem
    {
        public string Name { get; set; }
        public string Url { get; set; }

        public string Display => "【" + Name + "】" + Url;
    }
}
