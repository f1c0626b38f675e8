using System;
using System.Linq;
using Autodesk.Revit.WPFFramework;
using Autodesk.Revit.UI.Collaborate.Utils;

using Autodesk.Revit.DB.Collaborate.Interface;
using System.ComponentModel;
using Autodesk.Revit.DB.Collaborate;

namespace Autodesk.Revit.UI.Collaborate.ViewModels
{
    // Model for projects like "P1"...
    public class ProjectViewModel : ViewModel, INotifyPropertyChanged
    {
        #region Public Members
        /// <summary>
        /// Wraps a real project. The static factories below create the select, browse and create
        /// placeholders, each with a null Project.
        /// </summary>
        public ProjectViewModel(IProject project) : this(project, PlaceholderType.NotAPlaceholder)
        {
        }

        /// <summary>
        /// "Browse" ProjectViewModel to place at the end of combo box list
        /// Project parameter set to null as it is meant as a browse standin.
        /// Additionally sets placeholder to BrowsePlaceholder.
        /// </summary>
        public static ProjectViewModel BrowseProjectPlaceHolder()
        {
            return new ProjectViewModel(null, PlaceholderType.BrowsePlaceholder);
        }

        /// <summary>
        /// "Select Project" instructions to place at the beginning of the combo box list
        /// Project parameter set to null as it is meant as a select hint standin.
        /// Additionally sets placeholder to SelectPlaceholder.
        /// </summary>
        public static ProjectViewModel SelectHintPlaceholder()
        {
            return new ProjectViewModel(null, PlaceholderType.SelectPlaceholder);
        }

        /// <summary>
        /// "Create Project" instructions to place in the combo box list
        /// Project parameter set to null as it is meant as a create project hint standin.
        /// Additionally sets placeholder to CreatePlaceholder.
        /// </summary>
        public static ProjectViewModel NewProjectPlaceholder()
        {
            // Name shows the create-project text for this placeholder.
            return new ProjectViewModel(null, PlaceholderType.CreatePlaceholder);
        }
        #endregion

        #region Protected Members
        /// <summary>
        /// The placeholder kind is fixed here, and Project can only be set by the class itself.
        /// </summary>
        protected ProjectViewModel(IProject project, PlaceholderType placeholder)
        {
            Project = project;
            _placeholder = placeholder;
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
        public IProject Project { get; private set; }
        public bool IsBrowsePlaceholder { get { return _placeholder == PlaceholderType.BrowsePlaceholder; } }
        public bool IsCreatePlaceholder { get { return _placeholder == PlaceholderType.CreatePlaceholder; } }
        public bool IsSelectHintPlaceholder { get { return _placeholder == PlaceholderType.SelectPlaceholder; } }
        /// <summary>
        /// Placeholder checks take precedence over Project; any other entry without a project shows
        /// the empty project text.
        /// </summary>
        public string Name
        {
            get
            {
                if (IsSelectHintPlaceholder)
                {
                    return CollaborateUIRes.SelectProjectHint;
                }
                else if (IsBrowsePlaceholder)
                {
                    return CollaborateUIRes.Browse;
                }
                else if (IsCreatePlaceholder)
                {
                    return CollaborateUIRes.CreateNewProject;
                }
                else if (Project != null)
                {
                    return Project.Name;
                }

                return CollaborateUIRes.EmptyProject;
            }
        }
        #endregion

        private PlaceholderType _placeholder;

        #region Taken from Document Management UI

        /// <summary>
        /// Debug helper. Returns Name and ProjectID.
        /// </summary>
        public override string ToString()
        {
            var retVal = Name;

            // The project id is appended only in the regression-test cloud workflow and only when
            // a project exists; otherwise only the name is returned.
            if (DebugModeInterface.getRegressionTestCloudBasedWorkflow() && Project != null)
            {
                // Due to testing scenarios, better to use all project uids in library
                retVal += " " + Project.Id.ToString();
            }

            return retVal;
        }
        #endregion
    }
}
