using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Media;

using Autodesk.Revit.DB;

namespace Autodesk.Revit.Addin.ExportViewSelector
{
    /// <summary>
    /// A wrapper class for storing view sheet set data like name, included state,
    /// and view count.
    /// </summary>
    public class ExportViewSetData : INotifyPropertyChanged
    {
        #region Base
        /// <summary>
        /// A private constructor that is used by the static constructors.
        /// </summary>
        /// <param name="included">Determines if a view should be included in exported files.</param>
        private ExportViewSetData(bool included)
        {
            // Pre-increment makes the first instance 1. The counter is static, so every instance
            // created in this process gets a distinct id.
            AutomationId = ++mLastAutomationId;
            // Set the default state.
            mViews = new List<View>();
            // Empty baseline for the 'All Views and Sheets' set, which is never read from a
            // ViewSheetSet. GetIsModified still compares counts against it.
            mInitialViews = new View[]{};
            // Both start equal, so a later change to Included shows up in GetIsModified. The
            // setter raises PropertyChanged here, before any handler can be attached.
            mInitialIncludedState = Included = included;

            ViewSheetSetNameColor = ExportViewListItemData._defaultViewNameColor; 
            ViewSheetSetNameFontWeight = ExportViewListItemData._defaultViewNameFontWeight;
        }

        /// <summary>
        /// A constructor that initializes a ViewSheetSetData from a ViewSheetSet.
        /// </summary>
        /// <param name="viewSheetSet">The ViewSheetSet for exported files.</param>
        /// <param name="included">Determines if a view should be included in exported files.</param>
        public ExportViewSetData(ViewSheetSet viewSheetSet, bool included)
            : this(included)
        {
            ViewSheetSetName = viewSheetSet.Name;
            ViewSheetSetId = viewSheetSet.Id.IntegerValue;
            mViewSheetSet = viewSheetSet;
            // ToArray takes a snapshot, so later AddView and RemoveView calls change mViews but
            // not this baseline.
            mInitialViews = GetViews(viewSheetSet).ToArray();
            mViews.AddRange(mInitialViews);
        }

        /// <summary>
        /// A constructor that initializes a ViewSheetSetData from a setName.
        /// This is an initializer for an 'All Views and Sheets' set.
        /// </summary>
        /// <param name="setName">The name of 'All Views and Sheets'.</param>
        /// <param name="included">Determines if a view should be included in exported files.</param>
        public ExportViewSetData(string setName, bool included)
            : this(included)
        {
            ViewSheetSetName = setName;
            // An id of -1 marks a set with no ViewSheetSet behind it. IsNew reads this value, so
            // this set always reports as modified.
            ViewSheetSetId = ElementId.InvalidElementId.IntegerValue;
        }
        #endregion Base

        #region Elements

        #region public view methods
        /// <summary>
        /// Gets the number of views in the set.
        /// </summary>
        public int Count { get { return mViews.Count; } }

        /// <summary>
        /// Gets a view from the views collection
        /// </summary>
        /// <param name="index">The index of the item to retrieve</param>
        /// <returns>The view at the given index, or null if none exists</returns>
        public View GetView(int index)
        {
            // Out-of-range indexes, including negative ones, give null instead of throwing.
            if ((index < 0) || (index >= Count))
            {
                return null;
            }
            return mViews[index];
        }

        /// <summary>
        /// Copies all the views from this ExportViewData instance into another.
        /// </summary>
        /// <param name="otherData">The instance to copy the views to.</param>
        public void AssignViewsTo(ExportViewSetData otherData)
        {
            // Merges rather than replaces: views the other set already holds, matched by id, are
            // skipped, and its own views are kept. Assigning to itself would add nothing.
            if (otherData == null || otherData == this)
                return;
            foreach (var toAssign in mViews)
                otherData.AddView(toAssign);
        }

        /// <summary>
        /// Adds the view, if the id.Integer value does not exist.
        /// </summary>
        /// <param name="view">The view to add.</param>
        public void AddView(View view)
        {
            // Duplicates are judged by Id.IntegerValue, so two View objects for the same element
            // count as one.
            if (!Contains(view))
                mViews.Add(view);
        }

        /// <summary>
        /// Removes the view whose Id.Integer value matches the given view.
        /// </summary>
        /// <param name="view">The view to remove</param>
        public void RemoveView(View view)
        {
            if (view == null || view.Id == null)
            {
                return;
            }
            foreach (View seekView in mViews)
            {
                if (seekView.Id.IntegerValue == view.Id.IntegerValue)
                {
                    // Returning straight after Remove keeps the foreach from advancing over the
                    // changed list. Only the first match is removed.
                    mViews.Remove(seekView);
                    return;
                }
            }
        }

        /// <summary>
        /// Checks view collection for a view that matches Id.Integer value.
        /// </summary>
        /// <param name="view">The view to check for.</param>
        /// <returns>True if the view exists in this set.</returns>
        public bool Contains(View view)
        {
            // Null views, or views without an Id, never match.
            if (view == null || view.Id == null)
            {
                return false;
            }
            foreach (View seekView in mViews)
            {
                if (seekView.Id.IntegerValue == view.Id.IntegerValue)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines if this instance has been modified in some
        /// purposeful way. Namely is the set name different,the view count
        /// different or the included state different.
        /// </summary>
        /// <returns>True if the class members differ in logical ways, false otherwise.</returns>
        public bool GetIsModified()
        {
            // Starts as true, so a new or deleted set, or one whose view count changed, is always
            // modified.
            bool modified = true;
            if (!IsNew && !IsDeleted && mInitialViews.Count == mViews.Count)
            {
                // Ids in the baseline but no longer present. With equal counts, an empty result
                // means the same views, and order is ignored. Example: baseline {5, 7} and current
                // {7, 5} give nothing; current {5, 9} gives {7}.
                var commonElements = mInitialViews.Select(v => v.Id).Except(mViews.Select(v => v.Id));
                if (!commonElements.Any()
                && Included == mInitialIncludedState)
                {
                    // Only the name is left to compare, and only against a backing ViewSheetSet. A
                    // set without one counts as unmodified here.
                    modified = mViewSheetSet != null && ViewSheetSetName != mViewSheetSet.Name;
                }
            }
            return modified;
        }

        public bool IsNew
        {
            get
            {
                return ViewSheetSetId == ElementId.InvalidElementId.IntegerValue;
            }
        }

        public bool IsDeleted
        {
            get
            {
                // -2 is the marker written by Delete. It differs from the -1 used for IsNew, so a
                // deleted set is never also new.
                return ViewSheetSetId == -2;
            }
        }

        public void Delete()
        {
            ViewSheetSetId = -2;
        }
        #endregion

        #region INotify Methods
        public event PropertyChangedEventHandler PropertyChanged;

        private void EmitPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion INotifyPropertyChanged Members
        #endregion Elements

        #region Properties

        /// <summary>
        /// Gets/Sets a primitive Id  for easy record keeping
        /// </summary>
        public int AutomationId { get; private set; }

        /// <summary>
        /// Determines if a the view sheet item is to be exported along with its views.
        /// </summary>
        public bool Included
        {
            get
            {
                return mIncluded;
            }

            set
            {
                mIncluded = value;
                EmitPropertyChanged("Included");
            }
        }

        /// <summary>
        /// Gets/Sets the name of the associated ViewSheetSet.
        /// </summary>
        public string ViewSheetSetName
        {
            get
            {
                return mSetName;
            }

            set
            {
                mSetName = value;
                EmitPropertyChanged("ViewSheetSetName");
            }
        }

        /// <summary>
        /// Gets the Revit Document Id for the associated ViewSheetSet.
        /// </summary>
        public int ViewSheetSetId { get; private set; }

        /// <summary>
        /// Gets a ViewSet holding the views of this set.
        /// </summary>
        public ViewSet ViewSet 
        {
            get
            {
                // A new ViewSet is built on every read, so changes made to it do not reach this
                // set.
                var vs = new ViewSet();
                foreach (var v in this.mViews)
                {
                    vs.Insert(v);
                }
                return vs;
            }
        }

        /// <summary>
        /// Gets or sets the color of the text label for this view ...
        /// </summary>
        public Brush ViewSheetSetNameColor
        {
            get
            {
                return mViewSheetSetNameColor;
            }
            set
            {
                mViewSheetSetNameColor = value;
                EmitPropertyChanged("ViewSheetSetNameColor");
            }
        }

        /// <summary>
        /// Gets or sets the font weight of the text label for this view ...
        /// </summary>
        public FontWeight ViewSheetSetNameFontWeight
        {
            get
            {
                return mViewSheetSetNameFontWeight;
            }
            set
            {
                mViewSheetSetNameFontWeight = value;
                EmitPropertyChanged("ViewSheetSetNameFontWeight");
            }
        }

        #endregion properties

        #region Privates
        /// <summary>
        /// Returns an enumerable of a view sheet set.
        /// </summary>
        private IEnumerable<View> GetViews(ViewSheetSet viewSheetSet)
        {
            ViewSetIterator viewIter = viewSheetSet.Views.ForwardIterator();
            while (viewIter.MoveNext())
            {
                yield return viewIter.Current as View;
            }
        }
        #endregion Privates

        #region Members
        /// <summary>
        /// The name of the ViewSheetSet
        /// </summary>
        private string mSetName;

        /// <summary>
        /// The flag that determines if a view is to be included in the
        /// exported files.
        /// </summary>
        private bool mIncluded;

        /// <summary>
        /// The list of views belonging to this set.
        /// </summary>
        private readonly List<View> mViews;

        private static int mLastAutomationId = 0;

        private Brush mViewSheetSetNameColor;

        private FontWeight mViewSheetSetNameFontWeight;
        #endregion Members

        #region Privates
        private readonly ViewSheetSet mViewSheetSet;
        private readonly IList<View> mInitialViews;

        public readonly bool mInitialIncludedState;

        #endregion Privates
    }
}
