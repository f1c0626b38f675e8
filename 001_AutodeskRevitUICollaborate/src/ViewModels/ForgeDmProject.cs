/*
 * Wraps a cloud project as the middle level of the hub, project and folder tree, with the hub that
 * created it as parent. The first change of IsSelected calls PopulateChildren, which fetches the
 * project's top folders. On a team hub, the code steps into the single top folder and lists its
 * subfolders instead. Each result becomes a ForgeDmFolder child with Depth 3, and the node is
 * marked resolved so the fetch happens only once.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Revit.DB.Collaborate;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public class ForgeDmProject : Project, IForgeDmUiItem, INotifyPropertyChanged
    {
        bool _isSelected;

        public ForgeDmProject(Autodesk.Revit.DB.Document doc, Project project, IForgeDmUiItem parent)
        {
            Document = doc;
            Parent = parent;

            // A non-null parent must be a ForgeDmHub, or this cast throws in the constructor. A
            // null parent passes the cast.
            Hub = (ForgeDmHub)parent;

            Id = project.Id;
            Name = project.Name;
            RootFolderUrn = project.RootFolderUrn;

            Folders = new ObservableCollection<ForgeDmFolder>();
            AreChildrenResolved = false;
        }

        public ObservableCollection<ForgeDmFolder> Folders { get; set; }

        public IForgeDmUiItem Parent { get; }

        public bool AreChildrenResolved { get; set; }

        public ObservableCollection<IForgeDmUiItem> Children
        {
            get => new ObservableCollection<IForgeDmUiItem>(Folders);
        }

        public ForgeDmHub Hub { get; set; }

        public ForgeDmProject Project
        {
            // Returning itself lets every folder below copy this project from its parent.
            get => this;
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
                    this.OnPropertyChanged(nameof(Children));
                }
            }
        }

        public int Depth
        {
            get => 2;
            set { }
        }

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

            // When Parent is null, nothing is fetched and the flag stays false.
            var parent = Parent as ForgeDmHub;
            if (parent != null)
            {
                var cloudManager = CloudResourceManager.GetInstance();
                
                var topFolders = cloudManager.GetTopFolders(parent.Id, Id);

                if (cloudManager.IsTeamHub(parent.Id))
                {
                    // On a team hub the top-folder list must hold exactly one entry. Single throws
                    // when there are none or several, and the project is then left unresolved.
                    var projectFolderUrn = Urn.FromString(topFolders.Single().Id);

                    topFolders = cloudManager.GetFolders(Id, projectFolderUrn);
                }

                topFolders.ForEach(x => 
                {
                    Folders.Add(new ForgeDmFolder(Document, x, this));
                });

                AreChildrenResolved = true;
            }
        }
    }
}
