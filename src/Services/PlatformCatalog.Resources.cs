/*
 * The catalog as the shell builds it: the bundled list and the recognition defaults come from the
 * program's resources.
 */
namespace DorreRio.App.Services;

public sealed partial class PlatformCatalog
{
    public PlatformCatalog(PlatformCache cache)
        : this(cache, null, Resources.Platforms, Resources.WithRecognitionDefaults)
    {
    }
}
