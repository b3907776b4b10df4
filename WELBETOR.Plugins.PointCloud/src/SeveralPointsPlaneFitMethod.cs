namespace WELBETOR.Plugins.PointCloud;

/// <summary>
/// Which multi-point plane fit algorithm to use.
/// </summary>
public enum SeveralPointsPlaneFitMethod
{
    CrossProductPairs = 0,

    /// <summary>
    /// The numeric values are set explicitly so they stay fixed.
    /// </summary>
    LeastSquaresCovarianceEigen = 1,

    LeastSquaresSvdGramMatrix = 2,
}
