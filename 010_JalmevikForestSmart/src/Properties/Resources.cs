/*
 * Lazily creates one ResourceManager over this assembly's
 * "Jalmevik.Forest.Smart.Properties.Resources" resources and keeps it in a static field shared by
 * every caller, next to a static culture value that callers may set and read.
 */
namespace Jalmevik.Forest.Smart.Properties {
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                // The manager is built on the first read of this property only; every later read
                // returns the same instance.
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Jalmevik.Forest.Smart.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            // The culture is only stored here; this file has no code that passes it to the
            // manager.
            set {
                resourceCulture = value;
            }
        }
    }
}
