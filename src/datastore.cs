/*
 * Declares an empty class that has only a parameterless constructor.
 */
using System.Windows.Threading;

namespace TRA
{
    public class datastore
    {
        public datastore()
        { 
        }


        
    }
}
