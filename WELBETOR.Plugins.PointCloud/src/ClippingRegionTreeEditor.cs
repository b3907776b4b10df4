/*
 * Keeps a tree of display items in step with a model of named clipping regions, where each named
 * region holds unions, intersections, inversions and plain regions. CreateRootItem and
 * CreateWrapperItem build items from the model. Each edit changes the item tree and, in many
 * paths, patches the region objects directly. Most edits end with SyncNamedRegionRoot, which
 * rewrites the model bottom-up from the tree and stores the root's children in a hidden union as
 * the named region's Region. NormalizeComposites first collapses booleans left with zero or one
 * child, and inverters left with none.
 */
using WelbeTor.Plugins.PointCloud;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace WELBETOR.Plugins.PointCloud {
	internal static class ClippingRegionTreeEditor {
		/// <summary>
		/// Maps a region to its tree role by runtime type: union and intersection become Boolean,
		/// inverted becomes Inverter, and anything else, null included, becomes Terminal.
		/// </summary>
		public static ClippingRegionTreeNodeKind GetNodeKind(ClippingRegion region) {
			if (region is UnionClippingRegion || region is IntersectionClippingRegion)
				return ClippingRegionTreeNodeKind.Boolean;
			if (region is InvertedClippingRegion)
				return ClippingRegionTreeNodeKind.Inverter;
			return ClippingRegionTreeNodeKind.Terminal;
		}

		/// <summary>
		/// Recomputes an item's kind and icon from its state. A named root keeps its own Name,
		/// while any other item has its Name reset from its region's type on every call.
		/// </summary>
		public static void RefreshItem(ClippingRegionTreeItem item) {
			if (item == null)
				return;

			if (item.IsNamedRoot) {
				item.NodeKind = ClippingRegionTreeNodeKind.NamedRoot;
				item.Icon = ClippingRegionIcons.GetRootIcon();
				return;
			}

			item.NodeKind = GetNodeKind(item.Region);
			item.Name = ClippingRegionTypeNames.GetDisplayName(item.Region);
			item.Icon = ClippingRegionIcons.GetIcon(item.Region);
		}

		/// <summary>
		/// Builds the top item for a named region, with one wrapper subtree per non-null operand of
		/// its hidden root union. EnsureHiddenRootUnion first wraps a stored plain region into a
		/// new union, so a stored sphere becomes a root with one sphere child. A stored union is
		/// adopted as the hidden root itself, so its operands appear directly under the root. The
		/// final sync writes the tree back, dropping null operands from the model.
		/// </summary>
		public static ClippingRegionTreeItem CreateRootItem(NamedClippingRegion namedRegion, ClippingRegionTreeItem parent = null) {
			ClippingRegionTreeItem rootItem = new ClippingRegionTreeItem {
				IsNamedRoot = true,
				Name = namedRegion?.Name,
				NamedRegion = namedRegion,
				Parent = parent
			};
			RefreshItem(rootItem);

			UnionClippingRegion hiddenRoot = EnsureHiddenRootUnion(namedRegion);
			if (hiddenRoot?.Regions != null) {
				foreach (ClippingRegion child in hiddenRoot.Regions) {
					if (child != null)
						rootItem.Children.Add(CreateWrapperItem(child, rootItem));
				}
			}

			SyncNamedRegionRoot(rootItem);
			return rootItem;
		}

		/// <summary>
		/// Mirrors a region into items recursively. An inverter gets its inner region as its only
		/// child, and a union or intersection gets one child per non-null operand, in array order.
		/// Any other region, or a composite whose inner region or operand array is null, becomes a
		/// leaf.
		/// </summary>
		public static ClippingRegionTreeItem CreateWrapperItem(ClippingRegion region, ClippingRegionTreeItem parent) {
			ClippingRegionTreeItem item = new ClippingRegionTreeItem {
				IsNamedRoot = false,
				Region = region,
				Parent = parent
			};
			RefreshItem(item);

			InvertedClippingRegion inverted = region as InvertedClippingRegion;
			if (inverted != null && inverted.Region != null) {
				item.Children.Add(CreateWrapperItem(inverted.Region, item));
				return item;
			}

			UnionClippingRegion union = region as UnionClippingRegion;
			if (union != null && union.Regions != null) {
				foreach (ClippingRegion child in union.Regions) {
					if (child != null)
						item.Children.Add(CreateWrapperItem(child, item));
				}
				return item;
			}

			IntersectionClippingRegion intersection = region as IntersectionClippingRegion;
			if (intersection != null && intersection.Regions != null) {
				foreach (ClippingRegion child in intersection.Regions) {
					if (child != null)
						item.Children.Add(CreateWrapperItem(child, item));
				}
			}

			return item;
		}

		/// <summary>
		/// Registers a named region with no inner region in both the data list and the visible
		/// roots. CreateRootItem turns the null Region into an empty hidden union, so the new root
		/// starts with no children. Null names in the list are passed on to the name generator as
		/// they are.
		/// </summary>
		public static ClippingRegionTreeItem AddEmptyNamedRegion(
			ObservableCollection<ClippingRegionTreeItem> roots,
			List<NamedClippingRegion> dataRegions
		) {
			if (roots == null || dataRegions == null)
				return null;

			string name = ClippingRegionTypeNames.GenerateUniqueRegionName(
				dataRegions.Select(r => r?.Name)
			);

			NamedClippingRegion namedRegion = new NamedClippingRegion {
				Name = name,
				Region = null
			};
			dataRegions.Add(namedRegion);

			ClippingRegionTreeItem rootItem = CreateRootItem(namedRegion);
			roots.Add(rootItem);
			return rootItem;
		}

		/// <summary>
		/// Same as AddEmptyNamedRegion, but seeds the named region with a fresh region of the given
		/// kind. A plain region is wrapped into the hidden union and shown as the single child. If
		/// the created region is itself a union, EnsureHiddenRootUnion adopts it as the hidden
		/// root, so it is not shown as a child.
		/// </summary>
		public static ClippingRegionTreeItem AddNamedRegion(
			ObservableCollection<ClippingRegionTreeItem> roots,
			List<NamedClippingRegion> dataRegions,
			ClippingRegionKind kind
		) {
			if (roots == null || dataRegions == null)
				return null;

			ClippingRegion concrete = ClippingRegionFactory.Create(kind);
			string name = ClippingRegionTypeNames.GenerateUniqueRegionName(
				dataRegions.Select(r => r?.Name)
			);

			NamedClippingRegion namedRegion = new NamedClippingRegion {
				Name = name,
				Region = concrete
			};
			dataRegions.Add(namedRegion);

			ClippingRegionTreeItem rootItem = CreateRootItem(namedRegion);
			roots.Add(rootItem);
			return rootItem;
		}

		/// <summary>
		/// Picks the item that a new boolean should wrap. A named root yields its first child, or
		/// null when it is empty. A selected boolean yields null, and any other item yields itself.
		/// </summary>
		public static ClippingRegionTreeItem GetBooleanWrapTarget(ClippingRegionTreeItem selectedItem) {
			if (selectedItem == null)
				return null;
			if (selectedItem.IsNamedRoot)
				return selectedItem.Children.FirstOrDefault();
			if (selectedItem.NodeKind == ClippingRegionTreeNodeKind.Boolean)
				return null;
			return selectedItem;
		}

		/// <summary>
		/// Nearest ancestor boolean (sibling group) containing the selection.
		/// </summary>
		public static ClippingRegionTreeItem FindEnclosingBoolean(ClippingRegionTreeItem item) {
			if (item == null)
				return null;
			if (item.NodeKind == ClippingRegionTreeNodeKind.Boolean)
				return item;
			// The walk stops at the named root, so only booleans inside the same named region
			// qualify.
			for (ClippingRegionTreeItem p = item.Parent; p != null && !p.IsNamedRoot; p = p.Parent) {
				if (p.NodeKind == ClippingRegionTreeNodeKind.Boolean)
					return p;
			}
			return null;
		}

		/// <summary>
		/// Pre-order typed nodes (excludes named root) for valid multi-selection ordering.
		/// </summary>
		public static List<ClippingRegionTreeItem> EnumerateTypedNodes(ClippingRegionTreeItem namedRoot) {
			List<ClippingRegionTreeItem> nodes = new List<ClippingRegionTreeItem>();
			if (namedRoot == null)
				return nodes;
			// The resulting order is what OrderByTree uses to sort a multi-selection.
			CollectTypedNodes(namedRoot, nodes);
			return nodes;
		}

		/// <summary>
		/// Compares by reference up the parent chain, so the item itself counts as inside. A null
		/// item or a null namedRoot gives false.
		/// </summary>
		public static bool IsInNamedRoot(ClippingRegionTreeItem namedRoot, ClippingRegionTreeItem item) {
			for (ClippingRegionTreeItem p = item; p != null; p = p.Parent) {
				if (ReferenceEquals(p, namedRoot))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Reports whether any selected item has another selected item among its ancestors.
		/// Grouping such a pair would put a boolean inside its own operand. Example: selecting a
		/// union together with one of its children returns true. The set drops nulls and
		/// duplicates.
		/// </summary>
		public static bool SelectionCreatesRecursion(IEnumerable<ClippingRegionTreeItem> selected) {
			if (selected == null)
				return false;

			HashSet<ClippingRegionTreeItem> set = new HashSet<ClippingRegionTreeItem>(
				selected.Where(item => item != null)
			);

			foreach (ClippingRegionTreeItem item in set) {
				for (ClippingRegionTreeItem parent = item.Parent; parent != null; parent = parent.Parent) {
					if (set.Contains(parent))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Groups two or more distinct non-root items of one named region under a new boolean,
		/// placed where the first operand in tree order was. Only the item tree is changed
		/// directly. NormalizeComposites then collapses booleans emptied or reduced to one child by
		/// the move, and rewrites every operand array from the tree.
		/// </summary>
		public static BooleanCreateResult TryCreateBooleanFromSelection(IList<ClippingRegionTreeItem> selected, ClippingRegionKind kind) {
			if (kind != ClippingRegionKind.Union && kind != ClippingRegionKind.Intersection)
				return BooleanCreateResult.Rejected();
			if (selected == null)
				return BooleanCreateResult.Rejected();

			List<ClippingRegionTreeItem> unique = new List<ClippingRegionTreeItem>();
			foreach (ClippingRegionTreeItem item in selected) {
				if (item == null || item.IsNamedRoot || unique.Contains(item))
					continue;
				unique.Add(item);
			}

			if (unique.Count < 2)
				return BooleanCreateResult.Rejected();

			// The named root of the first item fixes the region; an item from any other named root
			// rejects the whole selection.
			ClippingRegionTreeItem namedRoot = FindNamedRoot(unique[0]);
			if (namedRoot == null)
				return BooleanCreateResult.Rejected();

			foreach (ClippingRegionTreeItem item in unique) {
				if (!IsInNamedRoot(namedRoot, item))
					return BooleanCreateResult.Rejected();
			}

			// An ancestor and descendant pair gets a distinct Recursion result, so callers can
			// tell it apart from a plain rejection.
			if (SelectionCreatesRecursion(unique))
				return BooleanCreateResult.Recursion();

			List<ClippingRegionTreeItem> ordered = OrderByTree(namedRoot, unique);
			if (ordered.Count < 2)
				return BooleanCreateResult.Rejected();

			ClippingRegionTreeItem firstOperand = ordered[0];
			ClippingRegionTreeItem parent = firstOperand.Parent;
			if (parent == null)
				return BooleanCreateResult.Rejected();

			// insertIndex is the first operand's slot, counted after removing the operands that
			// share its parent.
			int insertIndex = parent.Children.IndexOf(firstOperand);
			if (insertIndex < 0)
				return BooleanCreateResult.Rejected();

			// An operand removed from before insertIndex in the same parent would shift the slot
			// left, so the slot is decremented. With tree ordering, operands in this parent follow
			// the first one. Example: children [A,B,C] with A and C selected keep insertIndex 0
			// and end as [boolean(A,C), B].
			foreach (ClippingRegionTreeItem operand in ordered) {
				if (ReferenceEquals(operand.Parent, parent)) {
					int from = parent.Children.IndexOf(operand);
					if (from >= 0 && from < insertIndex)
						insertIndex--;
				}
				// Detaching only unlinks tree items, so region arrays stay stale until the sync
				// inside NormalizeComposites.
				if (!DetachFromParent(operand))
					return BooleanCreateResult.Rejected();
			}

			// The new region's operand array is filled from its child items by the later sync.
			ClippingRegion concreteBoolean = ClippingRegionFactory.Create(kind);
			ClippingRegionTreeItem booleanItem = new ClippingRegionTreeItem {
				IsNamedRoot = false,
				Region = concreteBoolean,
				Parent = parent
			};
			RefreshItem(booleanItem);

			foreach (ClippingRegionTreeItem operand in ordered) {
				operand.Parent = booleanItem;
				booleanItem.Children.Add(operand);
			}

			// Clamped because the detached operands have shrunk the parent's child list.
			if (insertIndex > parent.Children.Count)
				insertIndex = parent.Children.Count;

			parent.Children.Insert(insertIndex, booleanItem);
			// If the old parent was a boolean whose children were all selected, it now holds only
			// the new boolean and is collapsed, and the new boolean takes its slot.
			NormalizeComposites(namedRoot);

			return BooleanCreateResult.Created(booleanItem);
		}

		/// <summary>
		/// Single-selection variant. An inverter, or the child of an inverter, gets a boolean
		/// parent. Otherwise the GetBooleanWrapTarget result is wrapped, and with no selection the
		/// root's only child is used. An empty named root gets a new boolean as its first child. A
		/// selected boolean, or no selection under a root with several children, gives null.
		/// </summary>
		public static ClippingRegionTreeItem TryCreateBooleanRegion(
			ClippingRegionTreeItem namedRoot,
			ClippingRegionTreeItem selected,
			ClippingRegionKind kind
		) {
			if (kind != ClippingRegionKind.Union && kind != ClippingRegionKind.Intersection)
				return null;

			if (selected?.NodeKind == ClippingRegionTreeNodeKind.Inverter)
				return InsertBooleanParent(selected, kind);

			if (selected?.Parent?.NodeKind == ClippingRegionTreeNodeKind.Inverter)
				return InsertBooleanParent(selected, kind);

			ClippingRegionTreeItem wrapTarget = GetBooleanWrapTarget(selected)
				?? (selected == null && namedRoot?.Children.Count == 1
					? namedRoot.Children[0]
					: null);

			if (wrapTarget != null && wrapTarget.NodeKind != ClippingRegionTreeNodeKind.Boolean)
				return InsertBooleanParent(wrapTarget, kind);

			if (namedRoot?.Children.Count == 0)
				return AddBooleanToEmptyNamedRoot(namedRoot, kind);

			return null;
		}

		/// <summary>
		/// Move the selected terminal or inverter under a new union/intersection parent.
		/// </summary>
		public static ClippingRegionTreeItem InsertBooleanParent(ClippingRegionTreeItem item, ClippingRegionKind kind) {
			if (item == null || item.Parent == null)
				return null;
			if (kind != ClippingRegionKind.Union && kind != ClippingRegionKind.Intersection)
				return null;
			if (item.NodeKind == ClippingRegionTreeNodeKind.Boolean)
				return null;

			ClippingRegionTreeItem oldParent = item.Parent;
			int index = oldParent.Children.IndexOf(item);
			if (index < 0)
				return null;

			// Removal skips composite collapse, otherwise a boolean left with one operand could be
			// promoted away and the saved index would no longer point at the right slot. It still
			// prunes empty boolean siblings, so the slot is counted again from the earlier
			// siblings that remain.
			List<ClippingRegionTreeItem> earlierSiblings = oldParent.Children.Take(index).ToList();
			if (!RemoveFromParentWithoutCleanup(item))
				return null;
			// Example: old children [A, emptyBoolean, X] with X at index 2. Removing X prunes
			// emptyBoolean, so of the earlier siblings only A remains and the slot becomes 1.
			index = earlierSiblings.Count(oldParent.Children.Contains);

			// The new boolean takes the item's region as its only operand, so its array is already
			// filled before any sync.
			ClippingRegion concreteBoolean = ClippingRegionFactory.Create(kind);
			UnionClippingRegion union = concreteBoolean as UnionClippingRegion;
			if (union != null) {
				union.AddRegion(item.Region);
			} else {
				IntersectionClippingRegion intersection = concreteBoolean as IntersectionClippingRegion;
				if (intersection != null)
					intersection.AddRegion(item.Region);
				else
					return null;
			}

			ClippingRegionTreeItem booleanItem = new ClippingRegionTreeItem {
				IsNamedRoot = false,
				Region = concreteBoolean,
				Parent = oldParent
			};
			RefreshItem(booleanItem);
			item.Parent = booleanItem;
			booleanItem.Children.Add(item);
			oldParent.Children.Insert(index, booleanItem);

			// The new region must take the item's place in the parent's region. A boolean parent,
			// whose array has already lost the item's region, gets it inserted at the recounted
			// index. An inverter parent takes it as its inner region. A named-root parent needs
			// nothing here, because the sync rebuilds the hidden union.
			if (oldParent.NodeKind == ClippingRegionTreeNodeKind.Boolean) {
				InsertIntoBooleanCollection(oldParent, index, concreteBoolean);
			} else if (
				oldParent.NodeKind == ClippingRegionTreeNodeKind.Inverter
				&& oldParent.Region is InvertedClippingRegion invertedParent
			) {
				invertedParent.Region = concreteBoolean;
			}

			// Updates the parent's name and icon after its contents changed.
			RefreshItem(oldParent);
			SyncNamedRegionRoot(FindNamedRoot(booleanItem));
			return booleanItem;
		}

		public static ClippingRegionTreeItem AddRegionToEmptyNamedRoot(
			ClippingRegionTreeItem namedRoot,
			ClippingRegionKind kind
		) {
			// Acts only on a named root with no children; anything else gives null.
			if (namedRoot?.IsNamedRoot != true || namedRoot.Children.Count > 0)
				return null;

			ClippingRegion concrete = ClippingRegionFactory.Create(kind);
			ClippingRegionTreeItem wrapper = CreateWrapperItem(concrete, namedRoot);
			namedRoot.Children.Add(wrapper);
			SyncNamedRegionRoot(namedRoot);
			return wrapper;
		}

		public static ClippingRegionTreeItem AddBooleanToEmptyNamedRoot(ClippingRegionTreeItem namedRoot, ClippingRegionKind kind) {
			// Limited to Union and Intersection; CreateWrapperItem shows whatever operands the
			// created boolean already has.
			if (kind != ClippingRegionKind.Union && kind != ClippingRegionKind.Intersection)
				return null;
			return AddRegionToEmptyNamedRoot(namedRoot, kind);
		}

		/// <summary>
		/// Removes the tree subtree without collapsing ancestor composites.
		/// </summary>
		private static bool RemoveFromParentWithoutCleanup(ClippingRegionTreeItem item) {
			ClippingRegionTreeItem parent = item.Parent;
			if (parent == null)
				return false;

			int index = parent.Children.IndexOf(item);
			if (index < 0)
				return false;

			// Named-root and inverter parents only lose the tree child, leaving their regions to a
			// later sync. A boolean parent also removes the item's region from its operand array
			// by reference, then prunes child booleans that have no children. A terminal parent,
			// an item missing from its parent, or an empty boolean array gives false with nothing
			// changed.
			if (parent.IsNamedRoot) {
				parent.Children.RemoveAt(index);
			} else if (parent.NodeKind == ClippingRegionTreeNodeKind.Boolean) {
				if (!RemoveFromParentCollection(parent, item))
					return false;
				parent.Children.RemoveAt(index);
				PruneEmptyBooleanChildren(parent);
				RefreshItem(parent);
			} else if (parent.NodeKind == ClippingRegionTreeNodeKind.Inverter) {
				parent.Children.RemoveAt(index);
			} else {
				return false;
			}

			item.Parent = null;
			return true;
		}

		public static bool CanRemoveItem(ClippingRegionTreeItem item) {
			if (item == null)
				return false;
			// Named roots can always be removed; any other item needs a parent.
			if (item.IsNamedRoot)
				return true;
			return item.Parent != null;
		}

		/// <summary>
		/// Remove the item (or its wrapper when an inverter is selected) from the tree and data model.
		/// </summary>
		public static bool TryRemoveItem(
			ClippingRegionTreeItem item,
			ObservableCollection<ClippingRegionTreeItem> roots,
			List<NamedClippingRegion> dataRegions,
			out ClippingRegionTreeItem selection
		) {
			selection = null;
			if (item == null || roots == null)
				return false;

			// Removing a named root deletes it from both collections and selects the last
			// remaining root, or nothing.
			if (item.IsNamedRoot) {
				roots.Remove(item);
				if (dataRegions != null && item.NamedRegion != null)
					dataRegions.Remove(item.NamedRegion);
				selection = roots.Count > 0 ? roots[roots.Count - 1] : null;
				return true;
			}

			// Removing an inverter drops only the inversion: its operand takes its slot and
			// becomes the selection. An inverter without exactly one child, or without a parent,
			// is refused.
			if (item.NodeKind == ClippingRegionTreeNodeKind.Inverter) {
				if (item.Children.Count != 1 || item.Parent == null)
					return false;
				ClippingRegionTreeItem operand = item.Children[0];
				if (!UnwrapInverted(item))
					return false;
				CleanupNamedRootAfterRemoval(FindNamedRoot(operand), roots, dataRegions);
				selection = operand;
				return true;
			}

			// The operand of an inverter is removed together with its inverter, so no empty
			// inverter is left behind.
			if (item.Parent?.NodeKind == ClippingRegionTreeNodeKind.Inverter)
				item = item.Parent;

			ClippingRegionTreeItem parent = item.Parent;
			if (parent == null)
				return false;

			ClippingRegionTreeItem namedRoot = FindNamedRoot(item);
			int removeIndex = parent.Children.IndexOf(item);
			if (removeIndex < 0)
				return false;

			// Only children of a named root or a boolean are removed; any other parent gives
			// false.
			if (!parent.IsNamedRoot && parent.NodeKind != ClippingRegionTreeNodeKind.Boolean)
				return false;

			// The surviving siblings and the ancestor chain are captured before detaching.
			// Collapsing can move or detach these items, and SelectionAfterRemoval needs the
			// layout from before the removal.
			List<ClippingRegionTreeItem> remaining = new List<ClippingRegionTreeItem>();
			for (int i = 0; i < parent.Children.Count; i++) {
				if (i != removeIndex)
					remaining.Add(parent.Children[i]);
			}

			List<ClippingRegionTreeItem> ancestors = new List<ClippingRegionTreeItem>();
			for (ClippingRegionTreeItem p = parent; p != null; p = p.Parent)
				ancestors.Add(p);

			if (!DetachFromParent(item))
				return false;

			NormalizeComposites(namedRoot);
			ClippingRegionTreeItem preferredSelection = SelectionAfterRemoval(
				namedRoot, parent, removeIndex, remaining, ancestors);

			// When the named root is null or absent from roots, the last root is selected instead.
			if (namedRoot != null && roots.Contains(namedRoot))
				selection = preferredSelection ?? namedRoot;
			else
				selection = roots.Count > 0 ? roots[roots.Count - 1] : null;
			return true;
		}

		/// <summary>
		/// Puts an inverter over an item that is neither a named root nor an inverter. The new
		/// InvertedClippingRegion takes the item's region, and CreateWrapperItem builds a fresh
		/// subtree over it that replaces the item. The original item objects are not reused; only
		/// the region objects are shared.
		/// </summary>
		public static ClippingRegionTreeItem WrapInInverted(ClippingRegionTreeItem item) {
			if (item == null || item.IsNamedRoot || item.NodeKind == ClippingRegionTreeNodeKind.Inverter)
				return null;

			ClippingRegionTreeItem parent = item.Parent;
			if (parent == null)
				return null;

			int index = parent.Children.IndexOf(item);
			if (index < 0)
				return null;

			InvertedClippingRegion inverted = new InvertedClippingRegion(item.Region);
			ClippingRegionTreeItem wrapper = CreateWrapperItem(inverted, parent);

			// This runs before ReplaceChild because ReplaceInBoolean locates the old item by its
			// child index. An inverter parent takes the new inverter as its inner region, and a
			// named-root parent is rebuilt by the sync.
			if (parent.NodeKind == ClippingRegionTreeNodeKind.Boolean) {
				ReplaceInBoolean(parent, item, inverted);
			} else if (
				parent.NodeKind == ClippingRegionTreeNodeKind.Inverter
				&& parent.Region is InvertedClippingRegion invertedParent
			) {
				invertedParent.Region = inverted;
			}

			ReplaceChild(parent, item, wrapper);
			SyncNamedRegionRoot(FindNamedRoot(wrapper));
			return wrapper;
		}

		/// <summary>
		/// Moves an inverter's single child into the inverter's slot. The parent's region is
		/// rewritten by the sync, which reads the child's region from the tree.
		/// </summary>
		public static bool UnwrapInverted(ClippingRegionTreeItem item) {
			if (item?.Region is not InvertedClippingRegion inverted || item.Children.Count != 1)
				return false;

			ClippingRegionTreeItem parent = item.Parent;
			if (parent == null)
				return false;

			ClippingRegionTreeItem operand = item.Children[0];
			operand.Parent = parent;
			ReplaceChild(parent, item, operand);
			SyncNamedRegionRoot(FindNamedRoot(operand));
			return true;
		}

		/// <summary>
		/// Appends a new region to a boolean's operand array and a matching child item at the end,
		/// so array and children stay in the same order.
		/// </summary>
		public static ClippingRegionTreeItem AddOperand(ClippingRegionTreeItem booleanItem, ClippingRegionKind kind) {
			if (booleanItem?.Region == null || booleanItem.NodeKind != ClippingRegionTreeNodeKind.Boolean)
				return null;

			ClippingRegion addition = ClippingRegionFactory.Create(kind);

			if (booleanItem.Region is UnionClippingRegion union)
				union.AddRegion(addition);
			else if (booleanItem.Region is IntersectionClippingRegion intersection)
				intersection.AddRegion(addition);
			else
				return null;

			ClippingRegionTreeItem wrapper = CreateWrapperItem(addition, booleanItem);
			booleanItem.Children.Add(wrapper);
			RefreshItem(booleanItem);
			SyncNamedRegionRoot(FindNamedRoot(booleanItem));
			return wrapper;
		}

		/// <summary>
		/// Replaces an item with a new region of the given kind, discarding the item's subtree. A
		/// named-root parent relies on the sync. An inverter parent takes the region as its inner
		/// region and rebuilds its only child. A boolean parent overwrites the operand at the
		/// item's index. Any other parent gives null.
		/// </summary>
		public static ClippingRegionTreeItem ReplaceRegion(ClippingRegionTreeItem item, ClippingRegionKind kind) {
			if (item == null || item.IsNamedRoot)
				return null;

			ClippingRegion concrete = ClippingRegionFactory.Create(kind);
			ClippingRegionTreeItem parent = item.Parent;
			if (parent == null)
				return null;

			if (parent.IsNamedRoot) {
				ClippingRegionTreeItem wrapper = CreateWrapperItem(concrete, parent);
				ReplaceChild(parent, item, wrapper);
				SyncNamedRegionRoot(parent);
				return wrapper;
			}

			if (parent.NodeKind == ClippingRegionTreeNodeKind.Inverter && parent.Region is InvertedClippingRegion invertedParent) {
				invertedParent.Region = concrete;
				parent.Children.Clear();
				ClippingRegionTreeItem wrapper = CreateWrapperItem(concrete, parent);
				parent.Children.Add(wrapper);
				RefreshItem(parent);
				SyncNamedRegionRoot(FindNamedRoot(parent));
				return wrapper;
			}

			if (parent.NodeKind == ClippingRegionTreeNodeKind.Boolean) {
				if (!ReplaceInBoolean(parent, item, concrete))
					return null;
				ClippingRegionTreeItem wrapper = CreateWrapperItem(concrete, parent);
				ReplaceChild(parent, item, wrapper);
				RefreshItem(parent);
				SyncNamedRegionRoot(FindNamedRoot(parent));
				return wrapper;
			}

			return null;
		}

		/// <summary>
		/// Writes the tree back into the model. Nested composites are rebuilt first. The hidden
		/// union's operands then become the non-null regions of the root's children, in order, and
		/// the union is stored as the named region's Region. The item's Name is copied into the
		/// model, so renames made on the item persist. A null or non-root item is ignored.
		/// </summary>
		public static void SyncNamedRegionRoot(ClippingRegionTreeItem namedRoot) {
			if (namedRoot?.IsNamedRoot != true || namedRoot.NamedRegion == null)
				return;

			namedRoot.NamedRegion.Name = namedRoot.Name;
			UnionClippingRegion hiddenRoot = EnsureHiddenRootUnion(namedRoot.NamedRegion);

			foreach (ClippingRegionTreeItem child in namedRoot.Children)
				SyncCompositeFromTree(child);

			hiddenRoot.Regions = namedRoot.Children
				.Select(child => child.Region)
				.Where(region => region != null)
				.ToArray();
			namedRoot.NamedRegion.Region = hiddenRoot;
		}

		/// <summary>
		/// Rebuilds operand arrays from child items, children before parents, so nested arrays are
		/// current when a parent reads them. A union or intersection gets its children's non-null
		/// regions in order. Terminals are left unchanged.
		/// </summary>
		private static void SyncCompositeFromTree(ClippingRegionTreeItem item) {
			if (item?.Region == null)
				return;

			if (item.NodeKind == ClippingRegionTreeNodeKind.Inverter && item.Region is InvertedClippingRegion inverted) {
				// An inverter with zero or several children keeps its inner region unchanged.
				if (item.Children.Count == 1) {
					SyncCompositeFromTree(item.Children[0]);
					ClippingRegion operand = item.Children[0].Region;
					if (operand != null && !ReferenceEquals(inverted.Region, operand))
						inverted.Region = operand;
				}
				return;
			}

			if (item.NodeKind != ClippingRegionTreeNodeKind.Boolean)
				return;

			foreach (ClippingRegionTreeItem child in item.Children)
				SyncCompositeFromTree(child);

			ClippingRegion[] operands = item.Children
				.Select(child => child.Region)
				.Where(region => region != null)
				.ToArray();

			if (item.Region is UnionClippingRegion union)
				union.Regions = operands;
			else if (item.Region is IntersectionClippingRegion intersection)
				intersection.Regions = operands;
		}

		/// <summary>
		/// Walks up the parents to the first named root, and gives null for a null or detached
		/// item.
		/// </summary>
		public static ClippingRegionTreeItem FindNamedRoot(ClippingRegionTreeItem item) {
			ClippingRegionTreeItem current = item;
			while (current != null && !current.IsNamedRoot)
				current = current.Parent;
			return current;
		}

		/// <summary>
		/// With forOperand true only the seven plain kinds are returned; otherwise Union,
		/// Intersection and Inverted follow them.
		/// </summary>
		public static IEnumerable<ClippingRegionKind> GetCreatableKinds(bool forOperand) {
			yield return ClippingRegionKind.Sphere;
			yield return ClippingRegionKind.Cylinder;
			yield return ClippingRegionKind.Box;
			yield return ClippingRegionKind.RadialPolygon;
			yield return ClippingRegionKind.DirectionalPolygon;
			yield return ClippingRegionKind.FrustumPolygon;
			yield return ClippingRegionKind.AlignedCone;

			if (!forOperand) {
				yield return ClippingRegionKind.Union;
				yield return ClippingRegionKind.Intersection;
				yield return ClippingRegionKind.Inverted;
			}
		}

		/// <summary>
		/// Removes the item's region from a boolean parent's operand array. It gives false for a
		/// non-boolean parent or a null or empty array.
		/// </summary>
		private static bool RemoveFromParentCollection(ClippingRegionTreeItem parent, ClippingRegionTreeItem item) {
			if (parent.Region is UnionClippingRegion union)
				return RemoveFromBoolean(union, item.Region);
			if (parent.Region is IntersectionClippingRegion intersection)
				return RemoveFromBoolean(intersection, item.Region);
			return false;
		}

		/// <summary>
		/// Inserts into a copy of the operand array with the index clamped to the end. Example:
		/// operands [A,B] with index 5 give [A,B,region]. A null region or a non-boolean parent
		/// changes nothing.
		/// </summary>
		private static void InsertIntoBooleanCollection(
			ClippingRegionTreeItem booleanParent,
			int index,
			ClippingRegion region
		) {
			if (region == null)
				return;

			if (booleanParent.Region is UnionClippingRegion union) {
				List<ClippingRegion> list = union.Regions?.ToList() ?? new List<ClippingRegion>();
				list.Insert(Math.Min(index, list.Count), region);
				union.Regions = list.ToArray();
			} else if (booleanParent.Region is IntersectionClippingRegion intersection) {
				List<ClippingRegion> list = intersection.Regions?.ToList() ?? new List<ClippingRegion>();
				list.Insert(Math.Min(index, list.Count), region);
				intersection.Regions = list.ToArray();
			}
		}

		/// <summary>
		/// Removes every reference to the region. It returns true even when nothing matched, and
		/// false only for a null or empty array.
		/// </summary>
		private static bool RemoveFromBoolean(UnionClippingRegion booleanRegion, ClippingRegion region) {
			ClippingRegion[] existing = booleanRegion.Regions;
			if (existing == null || existing.Length == 0)
				return false;
			booleanRegion.Regions = existing.Where(r => !ReferenceEquals(r, region)).ToArray();
			return true;
		}

		/// <summary>
		/// Intersection counterpart of the union overload above, with the same results.
		/// </summary>
		private static bool RemoveFromBoolean(IntersectionClippingRegion booleanRegion, ClippingRegion region) {
			ClippingRegion[] existing = booleanRegion.Regions;
			if (existing == null || existing.Length == 0)
				return false;
			booleanRegion.Regions = existing.Where(r => !ReferenceEquals(r, region)).ToArray();
			return true;
		}

		/// <summary>
		/// Removes child booleans that have no child items. Walking backward keeps RemoveAt from
		/// skipping entries. A child is kept in the tree if removing its region from the model
		/// array fails.
		/// </summary>
		private static void PruneEmptyBooleanChildren(ClippingRegionTreeItem booleanItem) {
			if (booleanItem?.NodeKind != ClippingRegionTreeNodeKind.Boolean)
				return;

			for (int i = booleanItem.Children.Count - 1; i >= 0; i--) {
				ClippingRegionTreeItem child = booleanItem.Children[i];
				if (child.NodeKind != ClippingRegionTreeNodeKind.Boolean || child.Children.Count != 0)
					continue;
				if (!RemoveFromParentCollection(booleanItem, child))
					continue;
				booleanItem.Children.RemoveAt(i);
			}
		}

		/// <summary>
		/// Clears a named root whose only child is a boolean without children, then syncs the
		/// model.
		/// </summary>
		private static void CleanupNamedRootAfterRemoval(
			ClippingRegionTreeItem namedRoot,
			ObservableCollection<ClippingRegionTreeItem> roots,
			List<NamedClippingRegion> dataRegions
		) {
			if (namedRoot?.IsNamedRoot != true)
				return;

			if (namedRoot.Children.Count == 1) {
				ClippingRegionTreeItem only = namedRoot.Children[0];
				if (only.NodeKind == ClippingRegionTreeNodeKind.Boolean && only.Children.Count == 0)
					namedRoot.Children.Clear();
			}

			SyncNamedRegionRoot(namedRoot);
		}

		/// <summary>
		/// Overwrites the operand at the old item's child index in a copy of the array, which
		/// relies on the array and Children sharing one order. It fails when the item is not a
		/// child or its index is past the array's end.
		/// </summary>
		private static bool ReplaceInBoolean(ClippingRegionTreeItem parent, ClippingRegionTreeItem oldItem, ClippingRegion newRegion) {
			ClippingRegion[] current = (parent.Region as UnionClippingRegion)?.Regions
				?? (parent.Region as IntersectionClippingRegion)?.Regions;
			if (current == null)
				return false;

			ClippingRegion[] list = current.ToArray();
			int index = parent.Children.IndexOf(oldItem);
			if (index < 0 || index >= list.Length)
				return false;

			list[index] = newRegion;
			if (parent.Region is UnionClippingRegion union)
				union.Regions = list;
			else if (parent.Region is IntersectionClippingRegion intersection)
				intersection.Regions = list;

			return true;
		}

		/// <summary>
		/// Replaces by index so siblings keep their positions. The old item's Parent is not
		/// cleared, and an item that is not found changes nothing.
		/// </summary>
		private static void ReplaceChild(ClippingRegionTreeItem parent, ClippingRegionTreeItem oldItem, ClippingRegionTreeItem newItem) {
			int index = parent.Children.IndexOf(oldItem);
			if (index < 0)
				return;

			parent.Children[index] = newItem;
			newItem.Parent = parent;
		}

		/// <summary>
		/// Makes sure the named region stores a union. An existing union is reused as the hidden
		/// root, any other non-null region becomes its single operand, and null gives an empty
		/// union.
		/// </summary>
		private static UnionClippingRegion EnsureHiddenRootUnion(NamedClippingRegion namedRegion) {
			if (namedRegion == null)
				return null;

			if (namedRegion.Region is UnionClippingRegion union)
				return union;

			UnionClippingRegion hiddenRoot = new UnionClippingRegion();
			if (namedRegion.Region != null)
				hiddenRoot.AddRegion(namedRegion.Region);
			namedRegion.Region = hiddenRoot;
			return hiddenRoot;
		}

		/// <summary>
		/// Appends a concrete region directly under a named root.
		/// </summary>
		public static ClippingRegionTreeItem AddTopLevelRegion(ClippingRegionTreeItem namedRoot, ClippingRegionKind kind) {
			if (namedRoot?.IsNamedRoot != true)
				return null;

			// Composite kinds are refused, so only a plain region is appended, as the last child.
			if (kind == ClippingRegionKind.Union
				|| kind == ClippingRegionKind.Intersection
				|| kind == ClippingRegionKind.Inverted)
				return null;

			ClippingRegion concrete = ClippingRegionFactory.Create(kind);
			ClippingRegionTreeItem wrapper = CreateWrapperItem(concrete, namedRoot);
			namedRoot.Children.Add(wrapper);
			SyncNamedRegionRoot(namedRoot);
			return wrapper;
		}

		/// <summary>
		/// Adds each child before descending into it, which yields pre-order.
		/// </summary>
		private static void CollectTypedNodes(ClippingRegionTreeItem node, List<ClippingRegionTreeItem> nodes) {
			foreach (ClippingRegionTreeItem child in node.Children) {
				nodes.Add(child);
				CollectTypedNodes(child, nodes);
			}
		}

		/// <summary>
		/// Filters the pre-order listing by the selection, so the result follows tree order rather
		/// than selection order and leaves out items outside namedRoot.
		/// </summary>
		private static List<ClippingRegionTreeItem> OrderByTree(
			ClippingRegionTreeItem namedRoot,
			IList<ClippingRegionTreeItem> selected
		) {
			HashSet<ClippingRegionTreeItem> set = new HashSet<ClippingRegionTreeItem>(selected);
			List<ClippingRegionTreeItem> ordered = new List<ClippingRegionTreeItem>();
			foreach (ClippingRegionTreeItem node in EnumerateTypedNodes(namedRoot)) {
				if (set.Contains(node))
					ordered.Add(node);
			}
			return ordered;
		}

		/// <summary>
		/// Unlinks tree items only; the parent's region arrays are untouched until a sync rebuilds
		/// them.
		/// </summary>
		private static bool DetachFromParent(ClippingRegionTreeItem item) {
			ClippingRegionTreeItem parent = item?.Parent;
			if (parent == null)
				return false;
			if (!parent.Children.Remove(item))
				return false;
			item.Parent = null;
			return true;
		}

		/// <summary>
		/// Collapsing runs before the sync, so the model is rebuilt from the final tree shape.
		/// </summary>
		private static void NormalizeComposites(ClippingRegionTreeItem namedRoot) {
			if (namedRoot == null)
				return;
			CollapseComposites(namedRoot);
			SyncNamedRegionRoot(namedRoot);
		}

		/// <summary>
		/// Works post-order over a copy of the child list, because collapsing detaches or replaces
		/// entries. Named roots and detached items stay as they are. A boolean with no children is
		/// detached, one with a single child is replaced by it, and an inverter with no child is
		/// detached. Example: union(intersection(A)) first becomes union(A), then A.
		/// </summary>
		private static void CollapseComposites(ClippingRegionTreeItem node) {
			if (node == null)
				return;

			List<ClippingRegionTreeItem> snapshot = node.Children.ToList();
			foreach (ClippingRegionTreeItem child in snapshot)
				CollapseComposites(child);

			if (node.IsNamedRoot || node.Parent == null && !node.IsNamedRoot)
				return;

			if (node.NodeKind == ClippingRegionTreeNodeKind.Boolean) {
				if (node.Children.Count == 0)
					DetachFromParent(node);
				else if (node.Children.Count == 1)
					PromoteSingleOperand(node);
			} else if (node.NodeKind == ClippingRegionTreeNodeKind.Inverter && node.Children.Count == 0) {
				DetachFromParent(node);
			}
		}

		/// <summary>
		/// Moves the only child into the boolean's slot and unlinks the boolean. Only tree links
		/// change; the sync rewrites the regions.
		/// </summary>
		private static void PromoteSingleOperand(ClippingRegionTreeItem booleanItem) {
			if (booleanItem?.Children.Count != 1)
				return;
			ClippingRegionTreeItem child = booleanItem.Children[0];
			ClippingRegionTreeItem parent = booleanItem.Parent;
			if (parent == null || child == null)
				return;

			int index = parent.Children.IndexOf(booleanItem);
			if (index < 0)
				return;
			parent.Children.RemoveAt(index);
			booleanItem.Parent = null;
			booleanItem.Children.Remove(child);
			child.Parent = parent;
			parent.Children.Insert(index, child);
		}

		/// <summary>
		/// Chooses the selection after a removal, using snapshots taken before detaching. Example:
		/// removing B from union [A,B,C] leaves two siblings, so the item now at index 1, C, is
		/// chosen. Otherwise the nearest ancestor still under the named root is chosen, where a
		/// named root yields its first child if it has one.
		/// </summary>
		private static ClippingRegionTreeItem SelectionAfterRemoval(
			ClippingRegionTreeItem namedRoot,
			ClippingRegionTreeItem parent,
			int removeIndex,
			IList<ClippingRegionTreeItem> remaining,
			IList<ClippingRegionTreeItem> ancestors
		) {
			// When one sibling remains, a boolean parent has just been collapsed into it, so that
			// survivor is selected directly.
			if (remaining != null && remaining.Count == 1 && IsInNamedRoot(namedRoot, remaining[0]))
				return remaining[0];

			if (remaining != null && remaining.Count >= 2
				&& IsInNamedRoot(namedRoot, parent) && parent.Children.Count > 0) {
				int index = Math.Min(removeIndex, parent.Children.Count - 1);
				return parent.Children[index];
			}

			if (ancestors != null) {
				foreach (ClippingRegionTreeItem ancestor in ancestors) {
					if (!IsInNamedRoot(namedRoot, ancestor))
						continue;
					if (ancestor.IsNamedRoot)
						return ancestor.Children.FirstOrDefault() ?? ancestor;
					return ancestor;
				}
			}
			return namedRoot;
		}
	}
}
