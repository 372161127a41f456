using System;
using System.ComponentModel.Design;
using System.Collections;


namespace Elrevia.Data.Web {
	/// <summary>
	/// Designer for DBWebDataSource that hides RelatedTables from the property grid.
	/// </summary>
	public class DBWebDataSourceDesigner : ComponentDesigner {
        /// <summary>
        /// Filter out the DBWebDataSource Properties you don't wish to expose in the environment.
        /// </summary>
        protected override void PreFilterProperties(IDictionary properties) {
            base.PreFilterProperties(properties);
			// The check keeps removal harmless when the base filter has not supplied the property.
			if(properties.Contains("RelatedTables")){
				properties.Remove("RelatedTables");
			}

        }
	}
}
