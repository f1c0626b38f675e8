/*
 * Wraps a cloud folder as a node in the hub, project and folder tree, copying the source folder's
 * fields and taking Hub, Project and Document from its parent. Subfolders are fetched lazily. The
 * first time IsSelected changes, PopulateChildren asks the cloud resource manager for the folders
 * under this one and wraps each as a child whose Depth is one more than this folder's. The node is
 * then marked resolved and is not fetched again. Children is rebuilt from Folders on every read,
 * which is why the selection setter raises a change for it.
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

    public class ForgeDmFolder : Folder, IForgeDmUiItem, INotifyPropertyChanged
    {
        bool _isSelected;

        public ForgeDmFolder(Autodesk.Revit.DB.Document doc, Folder folder, IForgeDmUiItem parent)
        {
            Document = doc;
            Parent = parent;
            // Hub and Project come from the parent. A folder created directly under a hub
            // therefore gets a null Project and never loads subfolders.
            Hub = parent.Hub;
            Project = parent.Project;

            DisplayName = folder.DisplayName;
            Name = folder.Name;
            ObjectCount = folder.ObjectCount;
            CreateUserId = folder.CreateUserId;
            LastModifiedUserId = folder.LastModifiedUserId;
            LastModifiedTime = folder.LastModifiedTime;
            CreateTime = folder.CreateTime;
            Id = folder.Id;

            Folders = new ObservableCollection<ForgeDmFolder>();
            AreChildrenResolved = false;

            // Depth drives Margin. A folder under a project, which has Depth 2, gets Depth 3 and a
            // left indent of 30.
            Depth = parent.Depth + 1;
        }

        public ObservableCollection<ForgeDmFolder> Folders { get; set; }

        public IForgeDmUiItem Parent { get; }

        public bool AreChildrenResolved { get; set; }

        public ObservableCollection<IForgeDmUiItem> Children
        {
            get => new ObservableCollection<IForgeDmUiItem>(Folders);
        }

        public ForgeDmHub Hub { get; set; }

        public ForgeDmProject Project { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    // Runs on deselection as well as on selection. After the first successful load
                    // it returns at once.
                    PopulateChildren();
                    this.OnPropertyChanged();
                    this.OnPropertyChanged(nameof(Children));
                }
            }
        }

        public int Depth { get; set; }

        public Thickness Margin
        {
            get => new Thickness(Depth * 10, 0, 5, 0);
        }

        public ImageSource IconSource
        {
            get => new BitmapImage(new Uri(@"../Images/folder.png", UriKind.Relative));
        }

        public Autodesk.Revit.DB.Document Document { get; }

        string IForgeDmUiItem.Name => this.Name;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void PopulateChildren()
        {
            if (AreChildrenResolved)
            {
                return;
            }

            // Without a project nothing is fetched and AreChildrenResolved stays false, so the
            // next change of selection tries again.
            if (Project != null)
            {
                var cloudManager = CloudResourceManager.GetInstance();

                var folders = cloudManager.GetFolders(Project.Id, Urn.FromString(Id));
                folders.ForEach(x => 
                {
                    Folders.Add(new ForgeDmFolder(Document, x, this));
                });

                AreChildrenResolved = true;
            }
        }
    }
}
