/*
 * Holds a single notifying string property that starts at a fixed default value.
 */
namespace RxWeakEvents
{
    public class PropertyExampleClass : NotifierBase
    {
        private string m_Name = "A Property";

        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                // Assigning an equal value raises no event.
                SetProperty(ref m_Name, value);
            }
        }

    }
}
