/*
 * Loads a 32×32 application icon from the first embedded resource that yields one, tracing
 * failures and falling back to the system application icon.
 */
using System;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Windows 8.4: one exact Galrilor icon owned by the process.
public static class Branding84 {
    public static Icon LoadIcon() {
        string[] resources = { "galrilor.runtime.ico", "galrilor.brand.ico" };
        foreach (var name in resources) {
            try {
                // The clone outlives the using block that disposes the loaded icon; the caller
                // owns it.
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                using (var resource = stream == null ? null : new Icon(stream, 32, 32))
                    if (resource != null) return (Icon)resource.Clone();
            } catch (Exception error) {
                StartupTrace85.Failure("logo_load", error);
            }
        }
        return (Icon)SystemIcons.Application.Clone();
    }
}
