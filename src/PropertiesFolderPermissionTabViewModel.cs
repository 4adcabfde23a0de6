/*
 * Permission tab view model for folders; it adds nothing to the base class it extends.
 */
using System.Windows.Controls;

namespace home_file_manager
{
    public class PropertiesFolderPermissionTabViewModel : PropertiesPermissionTabViewModel
    {
        public PropertiesFolderPermissionTabViewModel() : base()
        {
        }
    }
}
