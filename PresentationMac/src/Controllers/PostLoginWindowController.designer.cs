namespace PresentationMac.Controllers
{
    partial class PostLoginWindowController
    {
        void ReleaseDesignerOutlets()
        {
        }
    }
}
