// Stand-in for the Ixtetor.Galralin framework: the feature checker, which the module injects and never calls.
using Ixtetor.Galralin.DependencyInjection;

namespace Ixtetor.Galralin.Features;

public interface IFeatureChecker
{
}

public class FeatureChecker : IFeatureChecker, ITransientDependency
{
}
