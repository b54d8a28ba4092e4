/*
 * Holds one test session: an injector number, an injector type, customer info and a collection of
 * InjectorData, with tracking of unsaved edits. A session can be built empty, as a copy of another
 * session, or from a store Node, and ToStore writes it back in the node layout that the Node
 * constructor reads. Edits through the setters or to the collection set a private dirty flag, and
 * IsDirty also reports any dirty injector. FireUpdate raises every notification again, including
 * each injector's, so bound views refresh.
 */
using PrileVel.Devices;
using static PrileVel.Store;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace ValveTesterApp
{
	public class SessionData : INotifyPropertyChanged
	{
		private   bool                         _isDirty;
		/// <summary>
		/// Reading combines the session's flag with every injector's flag. Assigning sets the
		/// session flag and all injectors, so assigning false clears dirty state everywhere. The
		/// comparison uses the combined value, so assigning true while only an injector is dirty
		/// changes nothing.
		/// </summary>
		public    bool                         IsDirty { get => _isDirty || Injectors.Any(x => x.IsDirty); set { if (IsDirty != value) { _isDirty = value; foreach (var injector in Injectors) injector.IsDirty = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty))); } } }
		/// <summary>
		/// Marks the session dirty without raising PropertyChanged for IsDirty, so bound views only
		/// see the change after FireUpdate or an IsDirty assignment.
		/// </summary>
		private void        Injectors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) { _isDirty = true; }


		public event PropertyChangedEventHandler                    PropertyChanged;

	
		public ObservableCollection<InjectorData>        Injectors { get; } = new ObservableCollection<InjectorData>();

		private              string                             _injectorNumber;
		/// <summary>
		/// This setter and the two below mark the session dirty but raise only their own property's
		/// notification, not IsDirty.
		/// </summary>
		public               string                             InjectorNumber { get => _injectorNumber;      set { if (_injectorNumber       != value) { _injectorNumber       = value; _isDirty = true; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InjectorNumber))); } } }

		private              ValveTester.InjectorTypeEnum _injectorType;
		public              ValveTester.InjectorTypeEnum InjectorType   { get => _injectorType;         set { if (_injectorType          != value) { _injectorType          = value; _isDirty = true; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InjectorType))); } } }

		private              string                             _customerinfo;
		public               string                             CustomerInfo { get => _customerinfo;    set { if (_customerinfo          != value) { _customerinfo          = value; _isDirty = true; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomerInfo))); } } }

		/// <summary>
		/// Copying goes through the setters, which mark the session dirty, so the source's own flag
		/// is restored afterwards. The collection handler is attached only after the copy, so
		/// adding the copied injectors does not mark the session dirty. With null the session stays
		/// empty and clean.
		/// </summary>
		public SessionData(SessionData data = null)
		{
			if (data != null)
			{ 
				InjectorNumber       = data.InjectorNumber; 
				InjectorType         = data.InjectorType; 
				CustomerInfo         = data.CustomerInfo;
				foreach (var injector in data.Injectors) Injectors.Add(new InjectorData(injector));
				_isDirty = data._isDirty;
			}
			Injectors.CollectionChanged += Injectors_CollectionChanged;
        }

		public SessionData(Node node)
		{
			// Each value is assigned through its setter via the callback, which marks the session
			// dirty, hence the reset at the end.
			node  .TryGetAttribute("InjectorNumber" , (x) => InjectorNumber = x                                    );
			node  .TryGetAttribute("InjectorType"   , typeof(ValveTester.InjectorTypeEnum), x  => InjectorType = (ValveTester.InjectorTypeEnum)x );
			node  .TryGetAttribute("CustomerInfo"   , (x) => CustomerInfo = x                                     );
			foreach (var n in node.Nodes)
			{
				// Only children named Injectors are read, and within them only InjectorData nodes.
				// If several Injectors nodes exist, their injectors are all appended.
				if (n.Name == "Injectors")
				foreach (var nn in n.Nodes)
				{
					if (nn.Name == "InjectorData") Injectors.Add(new InjectorData(nn));
				}
			}
			_isDirty = false;
			Injectors.CollectionChanged += Injectors_CollectionChanged;
		}

		/// <summary>
		/// One Injectors node is always written, even with no injectors. IsDirty is left unchanged.
		/// </summary>
		public void ToStore(Node node)
        {
			node.TrySetAttribute("InjectorNumber", InjectorNumber);
			node.TrySetAttribute("InjectorType",   InjectorType);
			node.TrySetAttribute("CustomerInfo" ,  CustomerInfo);
			var injectorsNode = node.MakeNode("Injectors");
			foreach (var injector in Injectors)
			{
				var n = injectorsNode.MakeNode("InjectorData");
				injector.ToStore(n);
			}
		}

		/// <summary>
		/// Raises IsDirty as well, which is the only way the dirty marks made by the setters and
		/// the collection handler reach bound views.
		/// </summary>
		public void FireUpdate()
        {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InjectorNumber)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InjectorType)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomerInfo)));
			foreach (var injector in Injectors) injector.FireUpdate();
        }


	}
}
