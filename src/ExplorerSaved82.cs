/*
 * A mutable record with public fields and no behavior, so any caller can read or overwrite them;
 * every field except the schema tag starts as null.
 */
using System.Data.SqlTypes;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class ExplorerSaved82 {
    /// <summary>
    /// Set on each new instance, so a fresh snapshot already carries the tag; it is an ordinary
    /// writable field, not a constant.
    /// </summary>
    public string Schema = "galrilor-explorer82-saved";
    public string Directory;
    public string Stage;
    public ExplorerCatalog82 Catalog;
    public string Account, Workspace;
    public System.DateTimeOffset PreparedAt;
}
