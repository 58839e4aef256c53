/*
 * Loads item implementations and creates the IItem behind each shared item. The first
 * GetItemFactory call builds the single factory, and its constructor scans the "items" folder
 * under the current directory for DLLs whose types implement IItem. MakeItem picks a built-in
 * type, a loaded type or the fallback. It starts the item at once if the owner's entry exists, or
 * else queues it. A Windows Forms timer then retries the queue until each owner appears.
 */
using System;
using SideItem;
using System.Collections;
using GroupLab.Networking;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace CbModel
{
	/// <summary>
	/// Loads SideItems.
	/// </summary>
	public class ItemFactory
	{
		private static ItemFactory factory;
		private Hashtable itemTypes;
		private SharedDictionary sd;
		private Person owner;
		private string itemDirectory;

		/// <summary>
		/// Owner key to a list of Maps, each holding an item waiting to start, its path and its
		/// master flag.
		/// </summary>
		private Hashtable ownerKeyToItems;
		private Timer startTmr;

		public static ItemFactory GetItemFactory(SharedDictionary sd, Person owner)
		{
			// Only the first call's arguments are used; later calls get the same instance.
			if (factory == null)
				factory = new ItemFactory(sd, owner);
			return factory;
		}

		public ItemFactory(SharedDictionary sd, Person owner)
		{
			this.itemTypes = new Hashtable();
			this.itemDirectory = Directory.GetCurrentDirectory() + "\\items";
			this.ownerKeyToItems = new Hashtable();
			this.startTmr = new Timer();
			this.startTmr.Enabled = false;
			this.startTmr.Tick +=new EventHandler(startTmr_Tick);
			this.sd = sd;
			this.owner = owner;
			this.LoadItems();
		}

		public IItem GetExistingItem(string key, Person currentUser)
		{
			// The entry under key must be a Map with string "type" and "owner" values.
			string type = (string)((Map)sd[key])["type"];
			string ownerKey = (string)((Map)sd[key])["owner"];
			bool master = ownerKey == currentUser.Key;
			return MakeItem(key, type, master,currentUser);
		}

		public IItem CreateNewItem(string key, string type, Person currentUser)
		{
			return MakeItem(key, type, true, currentUser);
		}

		public IItem MakeItem(string key,string type, bool master, Person currentUser)
		{
			Debug.WriteLine("making an item");
			IItem item;
			// Built-in names are checked first, so a loaded type registered as "Presence" or
			// "invitation" is never used.
			if (type == "Presence")
			{
				item = new PresenceItem.PresenceItem();
			}
			else if (type == "invitation")
			{
				item = new InvitationItem.InvitationItem();
			}
			else if (this.itemTypes.Contains(type))
			{
				Type t = this.itemTypes[type] as Type;
				// A loaded type needs a public parameterless constructor, and the result is cast
				// to IItem.
				ConstructorInfo c = t.GetConstructor(Type.EmptyTypes);
				item = c.Invoke(new object[0]) as IItem;
			}
			else
			{
				item = new DefaultItem();
			}
			string ownerKey = (string)((Map)sd[key])["owner"];
					
			// Items start only once the owner's entry is in the dictionary.
			if (this.sd.Contains(ownerKey))
				item.StartItem(this.sd, key, master, currentUser.Key);
			else
			{
				this.StartTimeCheckOwner(ownerKey, key ,item, master);
				// One timer serves all queued items, so it is only switched on here.
				if (!this.startTmr.Enabled)
					this.startTmr.Enabled = true;
			}
			return item;
		}

		/// <summary>
		/// Queues the item, its path and whether it is master under the owner's key; several items
		/// may wait on one owner.
		/// </summary>
		private void StartTimeCheckOwner(string ownerKey, string key, IItem item, bool master)
		{
			ArrayList keys;
			if (this.ownerKeyToItems.Contains(ownerKey))
				keys = this.ownerKeyToItems[ownerKey] as ArrayList;
			else
				keys = new ArrayList();
			Map m = new Map();
			m["item"] = item;
			m["path"] = key;
			m["master"] = master;

			keys.Add(m);
			// Stores the list again so a newly made list is recorded.
			this.ownerKeyToItems[ownerKey] = keys;
		}

		private void startTmr_Tick(object sender, EventArgs e)
		{
			// Keys are gathered first and removed after the loop, because a Hashtable cannot be
			// changed while its Keys are enumerated.
			ArrayList toRemove = new ArrayList();
			foreach(string key in this.ownerKeyToItems.Keys)
			{
				if (this.sd.Contains(key))
				{
					toRemove.Add(key);
					ArrayList a = this.ownerKeyToItems[key] as ArrayList;
					foreach(Map m in a)
					{
						Debug.WriteLine("had to start an item");
						string itemKey = m["path"] as string;
						IItem item = m["item"] as IItem;
						// Delayed items start with the master value given to MakeItem.
						item.StartItem(this.sd, itemKey, (bool)m["master"], owner.Key);
					}
				}
			}
			foreach(string key in toRemove)
				this.ownerKeyToItems.Remove(key);
			// The timer stops when nothing is left waiting.
			if (this.ownerKeyToItems.Keys.Count == 0)
				this.startTmr.Enabled = false;
		}

		public ICollection GetItemTypeNames()
		{
			ArrayList al = new ArrayList(this.itemTypes.Keys);
			al.Sort();
			// Sorting then reversing gives descending order: "A", "B", "C" comes out as "C", "B",
			// "A".
			al.Reverse();
			return al;
		}

		private void LoadItems()
		{
			TypeFilter filter = new TypeFilter(MyInterfaceFilter);
			// Throws if the folder does not exist, which fails the factory constructor.
			string[] fileArr = Directory.GetFiles(this.itemDirectory, "*.dll");
			// Adds the folder to the domain's private probing path.
			AppDomain.CurrentDomain.AppendPrivatePath(this.itemDirectory);
			foreach(string fileName in fileArr)
			{
				try
				{
					Assembly a = Assembly.LoadFrom(fileName);
					Type[] typeArr = a.GetTypes();
					foreach(Type t in typeArr)
					{
						Type[] interfaces = t.FindInterfaces(filter, typeof(SideItem.IItem));

						if (0 < interfaces.Length)
						{
							string itemName = "";
							object[] obj = t.GetCustomAttributes(typeof(SideItem.ItemNameAttribute), false);
							if (obj.Length == 0)
								itemName = t.ToString();
							else
								itemName = ((SideItem.ItemNameAttribute)obj[0]).Name;
							// A later type with the same name replaces an earlier one.
							itemTypes[itemName] = t;
						}
					}
				}
				catch (ReflectionTypeLoadException ex)
				{
					// Only these two exception types are caught; any other load error propagates.
					Debug.WriteLine(ex.Message);
				}
				catch (BadImageFormatException ex)
				{
					// A DLL that is not a managed assembly is skipped.
					Debug.WriteLine(ex.Message);
				}
			}

		}


		public static bool MyInterfaceFilter(Type typeObj, Object criteriaObj)
		{
			// Matches on the type's text name, so any type whose full name equals IItem's counts.
			if (typeObj.ToString() == criteriaObj.ToString())
				return true;
			else
				return false;
		}
	
	}
}
