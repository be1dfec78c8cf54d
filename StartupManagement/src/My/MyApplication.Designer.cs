using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Security.Permissions;
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.CompilerServices;
namespace StartupManagement.My
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [GeneratedCode("MyTemplate", "8.0.0.0")]
    internal class MyApplication : ApplicationBase
    {
        public MyApplication()
        {
        }
    }
}
