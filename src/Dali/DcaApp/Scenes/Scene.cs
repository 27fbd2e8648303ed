/*
 * Scene manages the set of SceneItem entries that one DeviceWrapper switches together, and keeps
 * the device told whether any scene has unsaved changes. Every change to Items goes through
 * Items_CollectionChanged, which raises the add and remove events, refreshes ShowHasItems and
 * marks the scene dirty. Setting IsDirty to true also sets HasDirtyScene on the device, and
 * CanExecute depends on that flag. The scene saves itself as XML and as a property byte array.
 * InitWithXml rebuilds the items and then assigns the dirty flag last, so the flag the rebuild
 * raised is replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Dali.DcaApp.Templates;

namespace Dali.DcaApp.Scenes
{
	/// <summary>
	/// Unit of an enumeration, for displaying.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum)]
	public sealed class EnumUnitAttribute : Attribute
	{
		/// <summary>
		/// Unit text attached to an enum type; the setter is private, so the value can only come
		/// from the constructor.
		/// </summary>
		public string Unit { get; private set; }

		internal EnumUnitAttribute(string theUnit)
		{
			Unit = theUnit;
		}
	}

	///<summary>
	/// A Scene is a collections of items that should be switched on and off together.
	/// It contains also some method for testing if a specific item is part of the scene etc.
	///</summary>
	public class Scene : ControllerItem
	{
		#region private Members

		DeviceWrapper mDevice;

		private ColourFadeIn mColorFadeTime;

		private Byte mKnxSceneNumber;

		bool mIsDirty;

		#endregion private Members

		/// <summary>
		/// Each scene belongs to one device and has a fixed index. For example, index 0 gives KNX
		/// scene number 1. An index of 64 or more gives 65 or more, which the KnxSceneNumber setter
		/// rejects, so the number stays 0.
		/// </summary>
		public Scene(DeviceWrapper theDevice, Int32 index)
			: base(index)
		{
			Items = new AsyncObservableCollection<SceneItem>();

			mDevice = theDevice;
			KnxSceneNumber = index + 1;

			// The handler is attached after KnxSceneNumber is set, and mIsDirty is cleared
			// afterwards, so a new scene starts clean.
			Items.CollectionChanged += Items_CollectionChanged;
			mIsDirty = false;
		}

		#region Public Methods
		/// <summary>
		/// Delegate for event raised, when an item was removed from the scene.
		/// </summary>
		public delegate void ItemRemovedHandler(Scene theScene, SceneItem theItem);

		/// <summary>
		/// Raised once per removed item, and once with a null item when the collection is reset.
		/// </summary>
		public event ItemRemovedHandler OnItemRemoved;

		public delegate void ItemAddedHandler(Scene theScene, SceneItem theItem);

		public event ItemAddedHandler OnItemAdded;

		/// <summary>
		/// Any collection action marks the scene dirty, including Move and Replace, which raise no
		/// item events.
		/// </summary>
		private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				// report each added item
				foreach (SceneItem item in e.NewItems)
				{
					OnItemAdded?.Invoke(this, item);
				}
				// if these are the first items, the visibility changes
				if (e.NewItems.Count == Items.Count)
				{
					NotifyPropertyChanged(nameof(ShowHasItems));
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				// report each removed item
				foreach (SceneItem item in e.OldItems)
				{
					OnItemRemoved?.Invoke(this, item);
				}
				if (Items.Count == 0)
				{
					NotifyPropertyChanged(nameof(ShowHasItems));
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				// A reset carries no list of old items, so listeners get a single null to mean
				// that everything was removed.
				OnItemRemoved?.Invoke(this, null);
				NotifyPropertyChanged(nameof(ShowHasItems));
			}
			IsDirty = true;
		}

		/// <summary>
		/// Override base Name property to handle empty names,
		/// and use a default name
		/// </summary>
		public override string Name
		{
			// The name always comes from the localized format and Index + 1, so index 2 with the
			// default format reads "Scene 3". The value given to the setter is passed to the base
			// class but is not read here.
			get => string.Format(Localization.XmlLangDictionary.Get("SCENE_NAME_FORMAT", "Scene {0}"), (Index + 1));
			set => base.Name = value;
		}

		public ObservableCollection<SceneItem> Items { get; private set; }

		#endregion Public Methods

		public ColourFadeIn ColorFadeTime
		{
			get => mColorFadeTime;
			set
			{
				mColorFadeTime = value;
				NotifyPropertyChanged(nameof(ColorFadeTime));
				IsDirty = true;
			}
		}

		public override string DisplayName
		{
			get
			{
				// The description is shown only while the scene is not active. For example, an
				// inactive "Scene 1" with KNX number 1 and description "Hall" displays as "Scene 1
				// (1) (Hall)".
				bool ShowDescription = (!string.IsNullOrEmpty(Description) && !IsActive);
				return Name + " (" + KnxSceneNumber + ")" + (ShowDescription ? " (" + Description + ")" : "");
			}
		}

		public bool IsActive
		{
			// The active state is not stored; it is a comparison with the device's ActiveScene,
			// and it is false when there is no device.
			get => (((mDevice != null) && (this == mDevice.ActiveScene)));
			// The assigned value is ignored; setting this property only re-raises the
			// notifications that depend on the device's active scene.
			set
			{
				NotifyPropertyChanged(nameof(IsActive));
				NotifyPropertyChanged(nameof(DisplayName));
				NotifyPropertyChanged(nameof(IsDirty));
			}
		}

		public Boolean IsDirty
		{
			get => mIsDirty;
			// This runs only when the value changes. Setting it to true also sets the device's
			// HasDirtyScene, which needs mDevice to be non-null; clearing it leaves the device
			// flag as it is.
			set
			{
				if (mIsDirty != value)
				{
					mIsDirty = value;
					if (mIsDirty)
					{
						mDevice.HasDirtyScene = true;
					}
					NotifyPropertyChanged(nameof(IsDirty));
					NotifyPropertyChanged(nameof(CanExecute));
					// This makes WPF ask the bound commands for their CanExecute again, since
					// CanExecute depends on IsDirty.
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		public int KnxSceneNumber
		{
			get => mKnxSceneNumber;
			set
			{
				// Only numbers from 1 to 64 are accepted, and the value fits the byte field;
				// anything else leaves the current number unchanged without any notification.
				if (value > 0 && value <= 64
						&& value != mKnxSceneNumber
				   )
				{
					mKnxSceneNumber = (byte)value;
					NotifyPropertyChanged(nameof(KnxSceneNumber));
					NotifyPropertyChanged(nameof(DisplayName));
				}
			}
		}

		/// <summary>
		/// Check, if the scene contains any items.
		/// Use for XAML.
		/// </summary>
		public Visibility ShowHasItems
		{
			get
			{
				if (Items.Count > 0)
					return Visibility.Visible;
				return Visibility.Hidden;
			}
		}

		/// <summary>
		/// Gets the CanExecute property, indicating a scene can be executed or not.
		/// Can e.g. be used to determine enabling or disabling buttons
		/// </summary>
		public bool CanExecute
		{
			// The scene can run only when it is the device's active scene, has at least one item,
			// and has no unsaved changes.
			get => ((mDevice.ActiveScene == this)
					&& (Items.Count > 0)
					&& !IsDirty
				);
		}

		/// <summary>
		/// Compares the given item with each SceneItem's Item using Equals; a null argument returns
		/// false.
		/// </summary>
		public bool ContainsItem(ControllerItem theItem)
		{
			if (theItem != null)
			{
				foreach (SceneItem item in Items)
				{
					if (theItem.Equals(item.Item))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Only the fade time goes into the property structure.
		/// </summary>
		public virtual ETSParameters.SceneAssign ToProperty()
		{
			return new ETSParameters.SceneAssign()
			{
				FadeTime = (byte)ColorFadeTime,
			};
		}

		public virtual Byte[] ToPropertyBytes()
		{
			return Utils.ToByteArray(ToProperty());
		}

		public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
		{
			XmlElement scene = base.ToXml(theDevice, doc);
			XmlAttribute attr = doc.CreateAttribute("isDirty");
			attr.Value = IsDirty.ToString();
			scene.Attributes.Append(attr);
			attr = doc.CreateAttribute("fadeTime");
			// The fade time is written as its numeric value; the Enum.TryParse call in InitWithXml
			// accepts that form.
			attr.Value = ((Byte)ColorFadeTime).ToString();
			scene.Attributes.Append(attr);
			attr = doc.CreateAttribute("knxScene");
			attr.Value = KnxSceneNumber.ToString();
			scene.Attributes.Append(attr);

			foreach (SceneItem item in Items)
			{
				scene.AppendChild(item.ToXml(theDevice, doc));
			}
			return scene;
		}

		public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
		{
			InitWithXml(theDevice, element, false);
		}

		/// <summary>
		/// For a single import, an element whose index attribute parses to a different index skips
		/// the base data and the KNX number. The fade time, items and dirty flag are still loaded.
		/// </summary>
		public void InitWithXml(DeviceWrapper theDevice, XmlElement element, Boolean isSingleImport)
		{
			Boolean DoInit = true;
			int index;
			ColourFadeIn fadeTime;
			XmlAttribute attr;
			if (isSingleImport)
			{
				attr = element.Attributes["index"];
				if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out index))
				{
					DoInit = index == Index;
				}
			}
			if (DoInit)
			{
				base.InitWithXml(theDevice, element);
				attr = element.Attributes["knxScene"];
				if (attr != null && !string.IsNullOrEmpty(attr.Value) && int.TryParse(attr.Value, out index))
				{
					KnxSceneNumber = index;
				}
			}
			attr = element.Attributes["fadeTime"];
			if (attr != null && !string.IsNullOrEmpty(attr.Value) && Enum.TryParse(attr.Value, out fadeTime))
			{
				ColorFadeTime = fadeTime;
			}
			// Clearing and refilling Items raises the collection events, including OnItemRemoved
			// with null and marking the scene dirty. The run goes through UIAction.DoInvoke.
			UIAction.DoInvoke(() =>
			{
				Items.Clear();
				foreach (XmlElement item in element.ChildNodes)
				{
					if (item.Name == typeof(SceneItem).Name)
					{
						var child = new SceneItem();
						child.InitWithXml(theDevice, item);
						// Items whose referenced controller item could not be resolved are
						// dropped.
						if (child.Item != null)
							Items.Add(child);
					}
				}
			});

			attr = element.Attributes["isDirty"];
			// The saved dirty flag is kept only when the scene has items; otherwise the scene is
			// marked clean.
			if (Items.Count > 0 && attr != null && !string.IsNullOrEmpty(attr.Value)
					&& bool.TryParse(attr.Value, out var isDirty))
			{
				IsDirty = isDirty;
			}
			else
			{
				IsDirty = false;
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
