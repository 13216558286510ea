/*
 * Exposes the data source as the application's single service; CreateServices builds it from the
 * operation context, and until then Services yields an array holding null.
 */
using MFiles.Extensibility.Applications;
using MFiles.Extensibility.DataSources;
using MFiles.Extensibility.Framework;

namespace CyviRel.EOT.Dynamics
{
    public class Application : LicencedExternalObjectTypeApplication
    {
        private DataSource factory = null;
        public override System.Collections.Generic.IEnumerable<IService> Services => new[] { factory };

        protected override void CreateServices(IOperationContext operationContext)
        {
            factory = new DataSource(operationContext, this);
        }
    }
}
