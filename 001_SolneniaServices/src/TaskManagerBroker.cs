/*
 * Exposes the task manager to remote clients and installs it as a Windows service.
 * TaskManagerBroker is a MarshalByRefObject, so remote callers hold a proxy to it. Each of its
 * calls is passed straight to a static TaskManager member, and it keeps no state of its own.
 * TaskManagerInstaller registers a process installer and a service installer and sets restart
 * actions for service failures. Before install and before uninstall it reads the service's names
 * from the assembly's config file.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Solnenia.Logging;
using Solnenia.Remoting;

namespace Solnenia.Services
{
	public class TaskManagerBroker : MarshalByRefObject, IRemoteTaskManager, IRemoteTaskManagerEx
	{
		#region Contructors
		public TaskManagerBroker()
		{
		}
		#endregion

		#region Implements IRemoteTaskManager
		public void CancelAsyncTask(string taskKey)
		{
			TaskManager.CancellTask(taskKey);
		}

		public TaskProgress GetAsyncTaskProgress(string taskKey)
		{
			return TaskManager.GetTaskProgress(taskKey);
		}


		public TaskReport GetTaskReport(int taskReportID)
		{
			return TaskManager.GetTaskReport(taskReportID);
		}

		public TaskReport GetTaskReport(int taskReportID, int startIndex)
		{
			return TaskManager.GetTaskReport(taskReportID, startIndex);
		}

		public TaskProgress[] GetTaskProgressList()
		{
			return TaskManager.GetTaskProgressList();
		}
		#endregion
	}

	[System.ComponentModel.RunInstaller(true)]
	public class TaskManagerInstaller:System.Configuration.Install.Installer
	{
		private ServiceInstallerEx serviceInstaller;
		private ServiceProcessInstaller processInstaller; 
		/// <summary>
		/// Defaults to Automatic. It is copied to the service installer only in OnBeforeInstall, so
		/// it must be set before installation starts.
		/// </summary>
		private ServiceStartMode _startType = ServiceStartMode.Automatic;
		/// <summary>
		/// Off by default. When true, OnAfterInstall starts the service if it is stopped.
		/// </summary>
		private bool _startAfterInstall = false;

		public TaskManagerInstaller()
		{
			processInstaller = new ServiceProcessInstaller();
			serviceInstaller = new ServiceInstallerEx();

			// Both are child installers, so they run along with this one on install and uninstall.
			Installers.Add(processInstaller); 
			Installers.Add(serviceInstaller);

			serviceInstaller.FailCountResetTime = 345600;
			// Three list entries, each Restart with a delay of 60000, one for each successive
			// failure.
			serviceInstaller.FailureActions.Add(new FailureAction(RecoverAction.Restart, 60000));
			serviceInstaller.FailureActions.Add(new FailureAction(RecoverAction.Restart, 60000));
			serviceInstaller.FailureActions.Add(new FailureAction(RecoverAction.Restart, 60000));
		}

		/// <summary>
		/// Reads the service name, description and display name from "&lt;assemblypath&gt;.config"
		/// under solneniaService/ServiceConfiguration. Any failure inside the try, including a
		/// missing ServiceConfiguration element, surfaces only as "Error reading the config file".
		/// </summary>
		private void SetServiceName()
		{
			if(Context.Parameters.ContainsKey("assemblypath"))
			{
				// For example, an assemblypath of "C:\svc\Tasks.exe " becomes
				// "C:\svc\Tasks.exe.config".
				string configFilename = Context.Parameters["assemblypath"].Trim() + ".config";

				if(!File.Exists(configFilename))
				{
					// This is thrown outside the try below, so its message reaches the caller
					// unchanged, as does the one for the missing solneniaService section.
					throw new Exception("File config " + configFilename + " does not exist!");
				}

				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, Load does not fetch external DTDs or entities while parsing.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(configFilename);

				// Looks only at direct children of the root element, such as
				// configuration/solneniaService.
				XmlNode solneniaServiceSection = xmlDoc.DocumentElement.SelectSingleNode("solneniaService");

				if(solneniaServiceSection == null)
				{
					throw new Exception("Invalid config file!");
				}

				try
				{
					//special case for tasks, we need a different config element and it should be read from assembly config.
					XmlElement serviceElement = (XmlElement)solneniaServiceSection.SelectSingleNode("ServiceConfiguration");

					if(serviceElement == null)
					{
						throw new Exception("Invalid config file");
					}


					serviceInstaller.ServiceName = serviceElement.GetAttribute("name");
					serviceInstaller.Description = serviceElement.GetAttribute("description");
					serviceInstaller.DisplayName = serviceElement.GetAttribute("displayName");
				}
				catch(Exception)
				{
					throw new Exception("Error reading the config file");
				}
			}
			else
			{
				throw new Exception("Could not find assemblypath parameter!");
			}
		}
		protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
		{
			processInstaller.Account = ServiceAccount.LocalSystem;
			// The names are read here, after the account and start type, because the base install
			// needs ServiceName.
			serviceInstaller.StartType = this.StartType;

			SetServiceName();
			base.OnBeforeInstall(savedState);			
		}

		protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
		{
			// Uninstall reads the same config so it removes the service name that install
			// registered. A missing or edited config makes uninstall fail with an exception.
			SetServiceName();
			base.OnBeforeUninstall(savedState);
		}
		
		protected override void OnAfterInstall(System.Collections.IDictionary savedState)
		{
			// Runs the base step first so the service is registered before any attempt to start
			// it.
			base.OnAfterInstall(savedState);

			if(StartAfterInstall)
			{
				using(ServiceController controller = new ServiceController(serviceInstaller.ServiceName))
				{
					// Only a Stopped service is started; any other state is left as it is.
					if(controller != null && controller.Status == ServiceControllerStatus.Stopped )
					{
						controller.Start();
					}
				}
			}
		}

		public ServiceStartMode StartType
		{
			get{ return _startType; }
			set{ _startType = value; }
		}

		public bool StartAfterInstall
		{
			get{ return _startAfterInstall; }
			set{ _startAfterInstall = value; }
		}
	}
}
