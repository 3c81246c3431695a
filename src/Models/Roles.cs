/*
 * Role subclasses that fix their Type name in the constructor.
 */
using System.Collections.ObjectModel;

namespace ReSI.Models
{
    public class Maintainer : Role
    {
        public Maintainer()
        {
            Type = "Maintainer";
        }
    }

    public class Operator : Role
    {
        public ObservableCollection<RememberedFbz> RememberedFbzList;

        public Operator()  {
            Type = "Operator";
            RememberedFbzList = new ObservableCollection<RememberedFbz>();
            // Subscribed once here, so assigning another collection to the public field leaves it
            // without this handler.
            RememberedFbzList.CollectionChanged += this.UpdateListEvents<RememberedFbz>;

        }

        
        
    }
}
