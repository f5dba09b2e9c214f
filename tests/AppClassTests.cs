/*
 * Checks that List.Sort on AppClass.STApps entries orders them by ascending sortOrder, whatever
 * their names or starting order.
 */
using System.Collections.Generic;
using System.Linq;
using SelteRio;
using Xunit;

namespace SelteRio.Tests
{
    public class AppClassTests
    {
        [Fact]
        public void AssignedListSortsBySortOrder()
        {
            List<AppClass.STApps> sti = new List<AppClass.STApps>
            {
                new AppClass.STApps { Name = "J2534", sortOrder = 3 },
                new AppClass.STApps { Name = "Menu App", sortOrder = 1 },
                new AppClass.STApps { Name = "EPB", sortOrder = 2 },
            };
            // Sort is called with no comparer, so it uses the entries' own comparison; they start
            // as 3, 1, 2.
            sti.Sort();
            Assert.Equal(new[] { "Menu App", "EPB", "J2534" }, sti.Select(s => s.Name));
        }
    }
}
