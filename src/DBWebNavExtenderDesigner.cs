using System.ComponentModel.Design;
using System.Collections;

namespace Elrevia.Data.Web {
	/// <summary>
	/// Designer for DBWebNavigationExtender that leaves the property list as the base filter gives it.
	/// </summary>
	public class DBWebNavExtenderDesigner : ComponentDesigner {
        protected override void PreFilterProperties(IDictionary properties) {
            base.PreFilterProperties(properties);

        }
	}
}
