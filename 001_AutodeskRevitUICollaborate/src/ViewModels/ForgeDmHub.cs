/*
 * Wraps a cloud hub as the root node of the hub, project and folder tree. Projects are loaded
 * lazily. The first change of IsSelected calls PopulateChildren, which asks the cloud resource
 * manager for the hub's projects, wraps each one with this hub as parent, and marks the node
 * resolved so later selections reuse the list. Hub returns the hub itself, Project returns null
 * and Depth is fixed at 1, and their setters are ignored. Child nodes can therefore read these
 * values through their parent in the same way.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Revit.DB.Collaborate;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public class ForgeDmHub : Hub, IForgeDmUiItem, INotifyPropertyChanged
    {
        bool _isSelected;

        public ForgeDmHub(Autodesk.Revit.DB.Document doc, Hub hub, IForgeDmUiItem parent)
        {
            Document = doc;
            Parent = parent;

            Id = hub.Id;
            Name = hub.Name;

            Projects = new ObservableCollection<ForgeDmProject>();
            AreChildrenResolved = false;
        }

        public ObservableCollection<ForgeDmProject> Projects { get; set; }

        public IForgeDmUiItem Parent { get; }

        public bool AreChildrenResolved { get; set; }

        public ObservableCollection<IForgeDmUiItem> Children
        {
            get => new ObservableCollection<IForgeDmUiItem>(Projects);
        }

        public ForgeDmHub Hub
        {
            get => this;
            set { }
        }

        public ForgeDmProject Project
        {
            // This null Project is what keeps a folder created directly under a hub from loading
            // its own subfolders.
            get => null;
            set { }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    PopulateChildren();
                    this.OnPropertyChanged();
                    // Children is a copy taken when read, so a bound view reads it again.
                    this.OnPropertyChanged(nameof(Children));
                }
            }
        }

        public int Depth
        {
            // The fixed depth gives the hub a left margin of 10, its projects 20 and their top
            // folders 30.
            get => 1;
            set { }
        }

        public Thickness Margin
        {
            get => new Thickness(Depth * 10, 0, 5, 0);
        }

        public ImageSource IconSource
        {
            get => new BitmapImage(new Uri(@"../Images/hub.png", UriKind.Relative));
        }

        public Autodesk.Revit.DB.Document Document { get; }

        string IForgeDmUiItem.Name => this.Name;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Unlike a folder, a hub loads without any precondition, so an empty result still marks it
        /// resolved and that hub is not queried again.
        /// </summary>
        public void PopulateChildren()
        {
            if (AreChildrenResolved)
            {
                return;
            }

            var cloudManager = CloudResourceManager.GetInstance();

            var projects = cloudManager.GetProjects(Id);
            projects.ForEach(x =>
            {
                Projects.Add(new ForgeDmProject(Document, x, this));
            });

            AreChildrenResolved = true;
        }
    }
}
