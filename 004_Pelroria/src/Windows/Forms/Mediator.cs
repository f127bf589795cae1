using System.Linq;
using System.Windows.Forms;

namespace Pelroria.Windows.Forms
{
    /// <summary>
    /// Finds the program's open forms by name.
    /// </summary>
    public static class Mediator
    {
        /// <summary>
        /// The open form with the given name, or null.
        /// </summary>
        public static Form GetForm(string name)
        {
            lock (Application.OpenForms)
            {
                return Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Name == name);
            }
        }
    }
}
