using System;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// The behaviour settings of a storage (IContext.Behaviours) and the behaviours made from
	/// them. Each behaviour is created once, on first use, for the context of the storage the
	/// settings were loaded from; a setting without implementation gets the standard behaviour.
	/// </summary>
	[XmlType(Namespace = "http://schemas.vendor.example/configuration/v3")]
	[XmlRoot("Behaviours", Namespace = "http://schemas.vendor.example/configuration/v3", IsNullable = true)]
	[DotNetFrameworkXmlSerializer(true)]
	public class Behaviours : IApplicationObject
	{
		private ReleaseCycleBehaviourBase _releaseBehaviour;
		private FeedbackBehaviour _feedbackBehaviour;
		private FileSystemBehaviour _fileSystemBehaviour;
		private TaskBehaviourBase _taskBehaviour;
		private PluginBehaviour _pluginBehaviour;
		private EmailBehaviour _emailBehaviour;
		private WidgetBehaviour _widgetBehaviour;

		[XmlElement("ReleaseBehaviour", Order = 0)]
		public ReleaseCycleBehaviourSetting ReleaseBehaviourSetting { get; set; } = new ReleaseCycleBehaviourSetting();

		[XmlElement("FeedbackBehaviour", Order = 1)]
		public FeedbackBehaviourSetting FeedbackBehaviourSetting { get; set; } = new FeedbackBehaviourSetting();

		[XmlElement("FileSystemBehaviour", Order = 2)]
		public BehaviourSetting FileSystemBehaviourSetting { get; set; } = new BehaviourSetting();

		[XmlElement("TaskBehaviour", Order = 3)]
		public TaskBehaviourSetting TaskBehaviourSetting { get; set; } = new TaskBehaviourSetting();

		[XmlElement("PluginBehaviour", Order = 4)]
		public BehaviourSetting PluginBehaviourSetting { get; set; } = new BehaviourSetting();

		[XmlElement("EmailBehaviour", Order = 5)]
		public EmailBehaviourSetting EmailBehaviourSetting { get; set; } = new EmailBehaviourSetting();

		[XmlElement("WidgetBehaviour", Order = 6)]
		public WidgetBehaviourSetting WidgetBehaviourSetting { get; set; } = new WidgetBehaviourSetting();

		/// <summary>
		/// The storage the settings were loaded from; its context is handed to the behaviours.
		/// </summary>
		[XmlIgnore]
		public ApplicationLayerStorage Storage { get; set; }

		[XmlIgnore]
		public ReleaseCycleBehaviourBase ReleaseBehaviour => this._releaseBehaviour ?? (this._releaseBehaviour = this.Create<ReleaseCycleBehaviourBase>(this.ReleaseBehaviourSetting, typeof(ReleaseBehaviour)));

		[XmlIgnore]
		public FeedbackBehaviour FeedbackBehaviour => this._feedbackBehaviour ?? (this._feedbackBehaviour = this.Create<FeedbackBehaviour>(this.FeedbackBehaviourSetting, typeof(FeedbackBehaviour)));

		[XmlIgnore]
		public FileSystemBehaviour FileSystemBehaviour => this._fileSystemBehaviour ?? (this._fileSystemBehaviour = this.Create<FileSystemBehaviour>(this.FileSystemBehaviourSetting, typeof(FileSystemBehaviour)));

		[XmlIgnore]
		public TaskBehaviourBase TaskBehaviour => this._taskBehaviour ?? (this._taskBehaviour = this.Create<TaskBehaviourBase>(this.TaskBehaviourSetting, typeof(TaskBehaviourBase)));

		[XmlIgnore]
		public PluginBehaviour PluginBehaviour => this._pluginBehaviour ?? (this._pluginBehaviour = this.Create<PluginBehaviour>(this.PluginBehaviourSetting, typeof(PluginBehaviour)));

		[XmlIgnore]
		public EmailBehaviour EmailBehaviour => this._emailBehaviour ?? (this._emailBehaviour = this.Create<EmailBehaviour>(this.EmailBehaviourSetting, typeof(EmailBehaviour)));

		[XmlIgnore]
		public WidgetBehaviour WidgetBehaviour => this._widgetBehaviour ?? (this._widgetBehaviour = this.Create<WidgetBehaviour>(this.WidgetBehaviourSetting, typeof(WidgetBehaviour)));

		/// <summary>
		/// Creates the behaviour of a setting for the storage's context; the standard type stands
		/// in when the setting names no implementation. Null without a setting.
		/// </summary>
		private T Create<T>(BehaviourSetting setting, Type standardType) where T : class
		{
			if (setting == null)
			{
				return null;
			}

			if (setting.FallbackImplementationType == null)
			{
				setting.FallbackImplementationType = standardType;
			}

			return setting.GetInstance(this.Storage?.Context) as T;
		}
	}
}
