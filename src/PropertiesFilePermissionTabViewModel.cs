/*
 * Permission tab view model for files, with all behavior taken from the shared base.
 */
namespace home_file_manager
{
    public class PropertiesFilePermissionTabViewModel : PropertiesPermissionTabViewModel
    {
        public PropertiesFilePermissionTabViewModel() : base()
        {
        }
    }
}
