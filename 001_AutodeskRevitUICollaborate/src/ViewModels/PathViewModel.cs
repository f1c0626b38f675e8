using System;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.WPFFramework;
using Autodesk.Revit.UI.Collaborate.Utils;

using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.C4R.Client.Forge.Model.Generic;


namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    /// <summary>
    /// One entry in a path combo box. It is either a project with a parent and folder path, or a
    /// "select" or "browse" placeholder with no project.
    /// </summary>
    public class PathViewModel : ViewModel, INotifyPropertyChanged
    {
        #region Public Members

        public ObservableCollection<PathViewModel> Children { get; set; }
        public IProject Project { get; private set; }
        public string ParentFilePath { get; set; }
        public string CompleteName { get; set; }
        public string FolderFilePath { get; set; }

        #endregion

        #region Private Members 

        PlaceholderType _placeholder;

        #endregion

        #region Constructor

        /// <summary>
        /// Standard constructor for a PathViewModel.
        /// Creates a PathViewModel with a given project, ParentFilePath, FolderFilePath, and list of ChildViewModels.
        /// Sets placeholder to NoPlaceholder by default.
        /// </summary>
        /// <param name="project">Creates the path viewmodel for a given project.</param>
        /// <param name="parentFilePath">Parent file path of project.</param>
        /// <param name="folderFilePath">Exact file path of project.</param>
        /// <param name="childViewModels">List of child PathViewModels.</param>
        public PathViewModel(IProject project, string parentFilePath, string folderFilePath, ObservableCollection<PathViewModel> childViewModels) : this(project, parentFilePath, folderFilePath, childViewModels, PlaceholderType.NotAPlaceholder)
        {
        }

        /// <summary>
        /// "Browse" PathViewModel to place at the end of combo box list
        /// Just a skeleton PathViewModel with no child PathViewModels because it will not need any,
        /// Project parameter also set to null as it is meant as a browse standin.
        /// Additionally sets placeholder to BrowsePlaceholder.
        /// </summary>
        public static PathViewModel BrowsePathPlaceHolder()
        {
            // A placeholder has every field null; its CompleteName comes out as "///", but Name
            // shows the placeholder text instead.
            return new PathViewModel(null, null, null,null, PlaceholderType.BrowsePlaceholder);
        }

        /// <summary>
        /// "Select Path" instructions to place at the beginning of the combo box list
        /// Just a skeleton PathViewModel with no child PathViewModels because it will not need any,
        /// Project parameter also set to null as it is meant as a select hint standin.
        /// Additionally sets placeholder to SelectPlaceholder.
        /// </summary>
        public static PathViewModel SelectHintPlaceholder()
        {
            return new PathViewModel(null, null, null, null, PlaceholderType.SelectPlaceholder);
        }
        #endregion

        #region Protected Members

        /// <summary>
        /// This constructor is used by the standard constructor and for the select and browse placeholders
        /// </summary>
        /// <param name="project">Starting project.</param>
        /// <param name="parentFilePath">Starting parentFilePath.</param>
        /// <param name="folderFilePath">Starting folderFilePath.</param>
        /// <param name="childViewModels">Starting childViewModels.</param>
        /// <param name="placeholder">Sets the placeholder type which the instantiated PathViewModel will be.</param>
        protected PathViewModel(IProject project, string parentFilePath, string folderFilePath, ObservableCollection<PathViewModel> childViewModels, PlaceholderType placeholder)
        {
            // CompleteName is computed once here, so later changes to ParentFilePath or
            // FolderFilePath through their setters do not update it.
            Project = project;
            Children = childViewModels;
            ParentFilePath = parentFilePath;
            FolderFilePath = folderFilePath;
            _placeholder = placeholder;

            // Set CompleteName here
            CompleteName = DetermineCompleteName();
        }

        /// <summary>
        /// Returns String which shows PathViewModel's file hierarchy with '/'.
        /// </summary>
        protected string DetermineCompleteName()
        {
            // Only an empty string skips a segment; a null still adds a slash because null joins
            // as "". Project "P", parent "A", folder "B" gives "P/A/B/", and parent "" gives
            // "P/B/".
            string completeName = Project?.Name;
            if (ParentFilePath != string.Empty)
            {
                completeName = completeName + "/" + ParentFilePath;
            }
            if (FolderFilePath != string.Empty)
            {
                completeName = completeName + "/" + FolderFilePath;
            }

            // add last slash
            completeName = completeName + "/";

            return completeName;
        }
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

        #region Properties

        public bool IsBrowsePlaceholder { get { return _placeholder == PlaceholderType.BrowsePlaceholder; } }
        public bool IsSelectHintPlaceholder { get { return _placeholder == PlaceholderType.SelectPlaceholder; } }

        /// <summary>
        /// Debug helper. Returns Name and ProjectID.
        /// </summary>
        public override string ToString()
        {
            // Placeholders have no project, so the text ends in a space with no id.
            return Name + " " + Project?.Id;
        }

        public string Name
        {
            get
            {
                // Placeholder checks come first. With no project, the folder path is shown, or the
                // empty project text if that is null.
                if (IsSelectHintPlaceholder)
                {
                    return CollaborateUIRes.SelectProjectHint;
                }
                else if (IsBrowsePlaceholder)
                {
                    return CollaborateUIRes.Browse;
                }
                else if (Project == null)
                {
                    return FolderFilePath ?? CollaborateUIRes.EmptyProject;
                }

                // No separator is inserted: project "P" with folder "B" shows "PB".
                return Project.Name + FolderFilePath;
            }
        }

        #endregion
    }
}
