using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace BelnoTro.Sherlock.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [DebuggerNonUserCode]
    internal class env
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal env()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("BelnoTro.Sherlock.Properties.env", typeof(env).Assembly);
                }

                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string aws_logging_access_key
        {
            get { return ResourceManager.GetString("aws_logging_access_key", resourceCulture); }
        }

        internal static string aws_logging_secret_key
        {
            get { return ResourceManager.GetString("aws_logging_secret_key", resourceCulture); }
        }
    }
}
