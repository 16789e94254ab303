// Stands in for the wrist-menu library's API: plug-ins create named sections and add buttons to
// them; the host finds the sections by name and presses the buttons.
using System.Collections.Generic;

namespace Sodalite.Api
{
    public static class WristMenuAPI
    {
        /// <summary>
        /// Every section created, in order, for the host to find by name.
        /// </summary>
        public static readonly List<WristMenuSectionProxy> Sections = new List<WristMenuSectionProxy>();

        /// <summary>
        /// A new, empty section shown under this name.
        /// </summary>
        public static WristMenuSectionProxy CreateSection(string name)
        {
            var section = new WristMenuSectionProxy(name);
            Sections.Add(section);
            return section;
        }
    }

    /// <summary>
    /// One section of the wrist menu: a name and its buttons, in the order shown.
    /// </summary>
    public class WristMenuSectionProxy
    {
        internal WristMenuSectionProxy(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public List<WristMenuButton> Buttons { get; } = new List<WristMenuButton>();
    }
}
