/*
 * Holds the state of the library filter boxes (free text, initials, views, tags and whether each
 * box is shown) as observable properties. Only the checked state of Views is persisted, under a
 * key built from the storage prefix. MergeFromStorage raises _merging so that a SaveToStorage call
 * made while it runs does nothing. Selected tags can be read at a chosen nesting depth of the tag
 * tree.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using Cloud.Dralenex.Shared.Maui.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bralarel.App.Views;

/// <summary>
/// Represents the state of the library filter boxes.
/// </summary>
internal partial class LibraryFilterBoxModel : ObservableObject
{
   readonly string _storageKeyPrefix;
   /// <summary>
   /// True only while MergeFromStorage is applying stored values; SaveToStorage checks it to skip
   /// writing.
   /// </summary>
   bool _merging;

   public LibraryFilterBoxModel(string storageKeyPrefix)
      => _storageKeyPrefix = storageKeyPrefix;

   [JsonConstructor]
   LibraryFilterBoxModel()
   {
      // required by JSON deserialization
   }

   [ObservableProperty]
   public partial string Text { get; set; } = string.Empty;

   [ObservableProperty]
   public partial bool ShowText { get; set; } = true;

   [ObservableProperty]
   public partial ObservableCollection<string> Initials { get; set; } = [];

   [ObservableProperty]
   public partial bool ShowInitials { get; set; } = true;

   [ObservableProperty]
   public partial List<CheckBoxExtendedModel> Views { get; set; } = [];

   [ObservableProperty]
   public partial bool ShowViews { get; set; } = true;

   [ObservableProperty]
   public partial List<CheckBoxExtendedModel> Tags { get; set; } = [];

   [ObservableProperty]
   public partial bool ShowTags { get; set; }

   [ObservableProperty]
   public partial bool AllowMultipleTagsSelection { get; set; }

   /// <summary>
   /// A null Views list or no checked view gives an empty string.
   /// </summary>
   public string JoinedSelectedViews => 
      string.Join(",", Views?.Where(static o => o.IsChecked).Select(static o => o.Value) ?? []);

   /// <summary>
   /// Gets a comma-separated string of selected tags.
   /// </summary>
   /// <param name="depth">Maximum depth to use when looking for checked tags.</param>
   public string JoinedSelectedTags(int depth = 0)
      => string.Join(",", SelectedCheckBoxes(depth).Select(static o => o.Value));

   /// <summary>
   /// Recurses one tag level per call, from currentDepth 0 until it equals depth. Only children of
   /// checked parents are considered. For example, depth 1 takes the checked top-level tags, then
   /// returns their checked children; depth 0 returns the checked top-level tags themselves.
   /// </summary>
   IEnumerable<CheckBoxExtendedModel> SelectedCheckBoxes(int depth = 0, IEnumerable<CheckBoxExtendedModel>? source = null, int currentDepth = 0)
   {
      source ??= Tags;
      if (source is null)
         return [];

      IEnumerable<CheckBoxExtendedModel> src = source.Where(static o => o.IsChecked);
      if (depth == currentDepth)
         return src;

      return SelectedCheckBoxes(
         depth,
         source: src.SelectMany(static o => o.Children).Where(static o => o is not null),
         currentDepth: currentDepth + 1);
   }

   /// <summary>
   /// Merges the state saved in the storage into the current instance.
   /// </summary>
   public void MergeFromStorage()
   {
      _merging = true;

      // With prefix "lib" the key is "lib.LibraryFilterBoxModel.Views"; SaveToStorage builds the
      // same key.
      var viewsStorage = BaseStateService.GetFromStorage<List<CheckBoxExtendedModel>>($"{_storageKeyPrefix}.{nameof(LibraryFilterBoxModel)}.{nameof(Views)}");
      if (viewsStorage is not null)
         foreach (CheckBoxExtendedModel item in Views)
            item.IsChecked = viewsStorage.Exists(f => f.IsChecked && $"{f.Value}".Equals($"{item.Value}"));

      _merging = false;
   }

   /// <summary>
   /// Saves the current state to the storage.
   /// </summary>
   public void SaveToStorage()
   {
      // Returns early during a merge so that Views is not written back before MergeFromStorage
      // finishes.
      if (_merging)
         return;

      BaseStateService.SetToStorage(
         $"{_storageKeyPrefix}.{nameof(LibraryFilterBoxModel)}.{nameof(Views)}", 
         Views);
   }
}
