using Rhino;
using Rhino.Commands;

namespace Welrolor
{
    /// <summary>
    /// Forget the remembered site so the next Import asks again for one.
    /// </summary>
    public class Welrolor_ClearSiteExtent : Command
    {
        public override string EnglishName => "Welrolor_ClearSiteExtent";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Clearing both memory and document strings means a reopened file also asks for a new
            // area.
            SiteExtent.Clear(doc);
            RhinoApp.WriteLine("Welrolor site extent cleared. The next import will ask for a new area.");
            // Success is returned even when no extent was set before.
            return Result.Success;
        }
    }
}
