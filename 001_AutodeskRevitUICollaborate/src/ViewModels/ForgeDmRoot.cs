/*
 * Serves as the single top node of a BIM 360 browse tree. It reports no parent and a depth of 0,
 * and it loads its hubs lazily the first time its selection state changes. Children wraps Hubs in
 * a new collection on every read, so it shows whatever Hubs holds at that moment. Hub and Project
 * always return null and ignore any value set on them.
 */
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    public class ForgeDmRoot : INotifyPropertyChanged, IForgeDmUiItem
    {
        public string Name
        {
            get { return "BIM 360"; }
        }

        private bool _isSelected;

        #region IForgeDmUiItem Properties

        public IForgeDmUiItem Parent
        {
            get { return null; }
        }

        public bool AreChildrenResolved { get; set; }

        public ObservableCollection<ForgeDmHub> Hubs { set; get; }

        public ObservableCollection<IForgeDmUiItem> Children
        {
            get
            {
                // The collection is copied on each get, so a binding that read Children earlier
                // does not see hubs added afterwards unless it reads the property again.
                return new ObservableCollection<IForgeDmUiItem>(Hubs);
            }
        }

        public ForgeDmHub Hub
        {
            get
            {
                return null;
            }
            set { }
        }

        public ForgeDmProject Project
        {
            get { return null; }
            set { }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Population runs on any change, including deselection, but hubs are loaded only
                // once because PopulateChildren checks AreChildrenResolved first.
                if (value != _isSelected)
                {
                    _isSelected = value;
                    PopulateChildren();
                    OnPropertyChanged();
                }
            }
        }

        public Document Document { get; }

        public int Depth { get { return 0; } set { } }

        public Thickness Margin
        {
            get
            {
                // Depth is fixed at 0, so this always yields Thickness(0, 0, 5, 0).
                return new Thickness(Depth * 10, 0, 5, 0);
            }
        }

        public ImageSource IconSource
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("../Images/bim360.png", UriKind.Relative));
            }
        }

        #endregion

        public ForgeDmRoot(Document doc)
        {
            Document = doc;
            Hubs = new ObservableCollection<ForgeDmHub>();
            AreChildrenResolved = false;
        }

        #region INotifyPropertyChanged Members

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public void PopulateChildren()
        {
            // The flag is set only after every hub has been added, so an exception thrown before
            // then leaves it false and the next selection change tries again.
            if (!AreChildrenResolved)
            {
                List<Hub> hubs = Revit.DB.Collaborate.CloudResourceManager.GetInstance().GetHubs();
                hubs.ForEach(x =>
                {
                    Hubs.Add(new ForgeDmHub(Document, x, this));
                });
                AreChildrenResolved = true;
            }
        }
    }
}
