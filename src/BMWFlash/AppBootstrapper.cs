/*
 * Wires Caliburn.Micro to a MEF container. Configure builds a catalog from every assembly Caliburn
 * knows about and adds one shared window manager, event aggregator and the container itself, and
 * GetInstance resolves requests from it. MainViewModel, the root view model, gets its
 * IWindowManager this way.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using Caliburn.Micro;

namespace BMWFlash {
	public class AppBootstrapper : Bootstrapper<MainViewModel> {
		private CompositionContainer container;

		protected override void Configure() {
			container = new CompositionContainer(new AggregateCatalog(AssemblySource.Instance.Select(x => new AssemblyCatalog(x)).OfType<ComposablePartCatalog>()));

			var batch = new CompositionBatch();

			batch.AddExportedValue<IWindowManager>(new WindowManager());
			batch.AddExportedValue<IEventAggregator>(new EventAggregator());
			batch.AddExportedValue(container);

			container.Compose(batch);
		}

		protected override object GetInstance(Type serviceType, string key) {
			// An empty key means the request is by type, so the MEF contract name is derived from
			// the type.
			var contract = string.IsNullOrEmpty(key) ? AttributedModelServices.GetContractName(serviceType) : key;
			var exports = container.GetExportedValues<object>(contract);

			if(exports.Count() > 0)
				return exports.First();

			throw new Exception(string.Format("Could not locate any instances of contract {0}.", contract));
		}

		public AppBootstrapper() : base(true) {
		}
	}
}
