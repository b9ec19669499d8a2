using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Desktop.Views;
using WeChatDecrypt.Recovery.Core.Services;
using LocalizedStrings = global::LocalizedText.LocalizedStrings;
using CacheKeyBuilder = global::MediaResolving.CacheKeyBuilder;

namespace WeChatDecrypt.Desktop;

public partial class App : Application
{
	private static readonly Lazy<MainViewModel> mainViewModel=new(() => new MainViewModel(null),LazyThreadSafetyMode.ExecutionAndPublication);

	private MainWindow? mainWindow;

	private ModuleSelectWindow? moduleSelectWindow;

	private DouyinRecoveryWindow? douyinWindow;

	private DiskPhotoRecoveryWindow? diskPhotoWindow;

	private SystemToolboxWindow? toolboxWindow;

	private FileRepairWindow? fileRepairWindow;

	private DeliveryGate? deliveryGate;

	private DispatcherTimer? heartbeatTimer;

	private bool isOpeningModule;

	private int moduleOpenId;

	private bool shutdownStarted;

	private readonly QzonePhotoWindowSet qzoneWindows=new QzonePhotoWindowSet();

	private global::Auth.Keys.InstallationKeyStore? recoveryStore;

	private global::App.Records.IDeviceReader? keyInfoSource;

	private Task backgroundTask=Task.CompletedTask;

	private string? storeErrorMessage;

	private bool cleanupStarted;

	private global::AdbBackup.QzonePhotoCoordinator? shellCoordinator;

	private global::AdbBackup.RefreshGate? sessionManager;

	private bool isCliMode;

	private bool isDecryptCommandMode;

	public static MainViewModel MainViewModel => mainViewModel.Value;

	internal static bool IsViewModelCreated => mainViewModel.IsValueCreated;

	private IReadOnlyList<ModuleCardInfo> modules=ProductShell.Modules;

	internal static Task<int?> ExecuteCliAsync(string[] args,Func<global::Caching.ProbeRequest,CancellationToken,Task<global::Caching.RuntimeProbe.ProbeResult>> handler,CancellationToken cancellationToken)
	{
		return global::Caching.RuntimeProbe.RunCommandAsync(args,handler,cancellationToken);
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		// Windows are hidden and swapped rather than closed, so the process must end only through
		// an explicit Shutdown call and never when the last window goes away.
		ShutdownMode=ShutdownMode.OnExplicitShutdown;
		if(e.Args.Length!=0&&
			(string.Equals(e.Args[0],LocalizedStrings.m(),StringComparison.Ordinal)||
				string.Equals(e.Args[0],LocalizedStrings.N(),StringComparison.Ordinal)||
				string.Equals(e.Args[0],LocalizedStrings.n(),StringComparison.Ordinal)))
		{
			isDecryptCommandMode=true;
			// Command modes return before temp cleanup, the session manager and heartbeat are set
			// up. Send priority runs the job ahead of other queued dispatcher work. Faults are
			// swallowed by ObserveClosureAsync, and the job itself always ends in Shutdown.
			_=ObserveClosureAsync(Dispatcher.InvokeAsync(()=>RunDecryptCommandAsync(e.Args),DispatcherPriority.Send).Task.Unwrap());
			return;
		}
		if(e.Args.Length!=0&&string.Equals(e.Args[0],LocalizedStrings.O(),StringComparison.Ordinal))
		{
			isCliMode=true;
			_=ObserveClosureAsync(Dispatcher.InvokeAsync(()=>RunAndExitAsync(e.Args),DispatcherPriority.Send).Task.Unwrap());
			return;
		}
		TempFileManager.CleanupStaleFiles();
		bool decryptEnabled=IsDecryptCommandEnabled();
		qzoneWindows.Closed+=QzoneWindow_Closed;
		OpenRecoveryStore();
		shellCoordinator=new global::AdbBackup.QzonePhotoCoordinator(decryptEnabled,
			OpenQzoneWindow,
			OpenModule,
			async(TimeSpan timeout,CancellationToken cancellationToken)=>
			{
				await GetKeyInfoAsync(keyInfoSource,timeout,cancellationToken).ConfigureAwait(false);
			},
			ClosePhotoRecoveryWindowsAsync,
			TimeSpan.FromSeconds(30),
			TimeProvider.System);
		// This must run before ShowModuleSelect, because the module select window is built from
		// the list stored here.
		modules=shellCoordinator.Modules;
		backgroundTask=shellCoordinator.EnsureStarted();
		_=ObserveClosureAsync(backgroundTask);
		sessionManager=new global::AdbBackup.RefreshGate(()=>shutdownStarted,
			()=>MainViewModel.License.IsActive,
			()=>MainViewModel.Auth.IsLoggedIn,
			ModuleSelectWindow_AccountsChanging,
			StopHeartbeatLoop,
			shellCoordinator.CloseWindow,
			MainViewModel.Auth.Logout,
			CloseAllModuleWindows,
			ShowStartupWindow,
			()=>StartShell(false),
			ReturnToModuleSelect,
			HandleHeartbeatResult,
			TerminateForSupersededAuth);
		MainViewModel.Auth.SessionTerminated+=Auth_SessionTerminated;
		MainViewModel.MembershipChanged+=ExpiredLicense_MembershipChanged;
		// A persisted session enters the shell at once and is verified in the background.
		// Otherwise the startup dialog has to succeed or the app shuts down.
		if(MainViewModel.License.IsActive||MainViewModel.Auth.HasPersistedSession)
		{
			StartShell(MainViewModel.Auth.HasPersistedSession);
			return;
		}
		if(!ShowStartupWindow(null))
		{
			TerminateForSupersededAuth();
			return;
		}
		StartShell(false);
	}

	private async Task RunAndExitAsync(string[] args)
	{
		// A null result from the CLI handler is reported as exit code 1.
		int exitCode=(await ExecuteCliAsync(args,global::Caching.RuntimeProbe.RunProbeAsync,CancellationToken.None)).GetValueOrDefault(1);
		Environment.ExitCode=exitCode;
		Shutdown(exitCode);
	}

	private async Task RunDecryptCommandAsync(string[] args)
	{
		// Any early return below, such as a wrong argument count or a failed parse, leaves this
		// value as 4. An exception also yields 4.
		int exitCode=4;
		try
		{
			try
			{
				// This needs exactly five arguments and a non-blank second one. The last three
				// must parse into a command that accepts the current process path.
				if(args.Length!=5||string.IsNullOrWhiteSpace(args[1])||!global::App.DiskPhotos.BinaryIdentity.TryParse(args[2],args[3],args[4],out global::App.DiskPhotos.BinaryIdentity? command)||command is null||!command.Matches(Environment.ProcessPath))
				{
					return;
				}
				if(string.Equals(args[0],LocalizedStrings.N(),StringComparison.Ordinal)||string.Equals(args[0],LocalizedStrings.n(),StringComparison.Ordinal))
				{
					OpenRecoveryStore();
					if(recoveryStore==null)return;
					exitCode=await new global::Acceptance.QzoneReadBackVerb(recoveryStore,command).RunAsync(args[1],CancellationToken.None);
				}
				else
				{
					// This verb also requires its own environment variable to match and the
					// decrypt switch to be enabled.
					if(!string.Equals(Environment.GetEnvironmentVariable(LocalizedStrings.arz()),LocalizedStrings.aSA(),StringComparison.Ordinal)||!IsDecryptCommandEnabled())
					{
						return;
					}
					OpenRecoveryStore();
					if(recoveryStore==null||keyInfoSource==null)return;
					global::Acceptance.IReportFetcher handler=new global::Acceptance.LauncherReportFetcher(new global::App.DiskPhotos.QzonePhotoWindowFactory(Dispatcher,new global::AdbBackup.WindowAttachHandler(CreateQzoneViewModel),recoveryStore,command,cancellationToken=>GetKeyInfoAsync(keyInfoSource,TimeSpan.FromSeconds(30),cancellationToken).AsTask()));
					exitCode=await new global::Sources.QzoneWindowVerb(recoveryStore,command).RunAsync(args[1],handler,CancellationToken.None);
				}
			}
			catch
			{
				exitCode=4;
			}
		}
		finally
		{
			// Cleanup runs only if a store or key source was actually created. ExitCode and
			// Shutdown are set in every case.
			if(recoveryStore!=null||keyInfoSource!=null)await CleanupAsync();
			Environment.ExitCode=exitCode;
			Shutdown(exitCode);
		}
	}

	private void StartShell(bool restoreSession)
	{
		if(restoreSession)
		{
			// This is fire-and-forget, so the shell and heartbeat start without waiting for the
			// restore.
			_=VerifyPersistedSessionAsync();
		}
		StartHeartbeatLoop();
		ShowModuleSelect();
	}

	private async Task VerifyPersistedSessionAsync()
	{
		AuthClient authClient=MainViewModel.Auth;
		AuthResult authResult=await authClient.RestoreSessionAsync();
		if (authResult.Success)
		{
			HandleHeartbeatResult();
		}
	}

	private bool ShowStartupWindow(string? message)
	{
		StartupWindow startupWindow=new StartupWindow(MainViewModel.License,MainViewModel.Auth,MainViewModel.LicenseMachineHash,message);
		return startupWindow.ShowDialog().GetValueOrDefault()&&ProductShell.ShouldEnterShell(startupWindow.Result);
	}

	/// <summary>
	/// This is an async void handler, so any exception is swallowed here rather than left to reach
	/// the dispatcher.
	/// </summary>
	private async void Auth_SessionTerminated(object? sender,AuthSessionTermination termination)
	{
		try
		{
			global::AdbBackup.RefreshGate? manager=sessionManager;
			if(manager!=null)
			{
				bool isCurrent()=>MainViewModel.Auth.IsSessionTerminationCurrent(termination);
				if(Dispatcher.CheckAccess())
				{
					// The handler checks that the termination is still current before acting. The
					// isCurrent delegate lets the manager check again after its own awaits.
					if(MainViewModel.Auth.IsSessionTerminationCurrent(termination))await manager.RefreshAsync(termination.Message,QzonePhotoWindowCloseReason.SessionTerminated,false,isCurrent);
				}
				else await Dispatcher.InvokeAsync(()=>
					{
						if(MainViewModel.Auth.IsSessionTerminationCurrent(termination))return manager.RefreshAsync(
							termination.Message,
							QzonePhotoWindowCloseReason.SessionTerminated,
							false,
							isCurrent);
						return Task.CompletedTask;
					}).Task.Unwrap();
			}
		}
		catch
		{
		}
	}

	private void StartHeartbeatLoop()
	{
		if(heartbeatTimer==null)
		{
			heartbeatTimer=new DispatcherTimer{
				Interval=AuthClient.HeartbeatInterval};
		}
		// Removing the handler before adding it keeps repeated calls from attaching the tick
		// handler twice.
		heartbeatTimer.Tick-=HeartbeatTick;
		heartbeatTimer.Tick+=HeartbeatTick;
		if(MainViewModel.Auth.IsLoggedIn)
		{
			// While logged out the timer stays stopped. Membership changes and returning to module
			// select call this again.
			heartbeatTimer.Start();
		}
	}

	private void StopHeartbeatLoop()
	{
		heartbeatTimer?.Stop();
	}

	private async void HeartbeatTick(object? sender,EventArgs e)
	{
		AuthClient authClient=MainViewModel.Auth;
		if(!authClient.IsLoggedIn)
		{
			StopHeartbeatLoop();
			return;
		}
		await authClient.HeartbeatAsync();
		// The heartbeat may have logged the user out, so the timer is re-armed only if still
		// logged in.
		HandleHeartbeatResult();
		if(authClient.IsLoggedIn)
		{
			StartHeartbeatLoop();
		}
	}

	private async void LogoutRequested(object? sender,EventArgs e)
	{
		try
		{
			if(sessionManager!=null)
			{
				await sessionManager.RefreshAsync(null,QzonePhotoWindowCloseReason.Logout,true,null);
			}
		}
		catch
		{
		}
	}

	private void CloseAllModuleWindows()
	{
		// Bumping moduleOpenId makes any module open still in flight see itself as superseded.
		AckModalOpened();
		(mainWindow?.DataContext as MainViewModel)?.CancelOneClickRecovery();
		// Module windows are hidden, never closed, because each Closed handler shuts the whole app
		// down.
		douyinWindow?.StartRecoveryAsync();
		diskPhotoWindow?.RunRecoveryAsync();
		toolboxWindow?.LoadAsync();
		fileRepairWindow?.RunRepairAsync();
		douyinWindow?.Hide();
		diskPhotoWindow?.Hide();
		toolboxWindow?.Hide();
		fileRepairWindow?.Hide();
		mainWindow?.Hide();
		moduleSelectWindow?.Hide();
	}

	private bool ModuleSelectWindow_AccountsChanging()
	{
		return(mainWindow?.IsVisible==true)||
			(moduleSelectWindow?.IsVisible==true)||
			(douyinWindow?.IsVisible==true)||
			(diskPhotoWindow?.IsVisible==true)||
			(toolboxWindow?.IsVisible==true)||
			(fileRepairWindow?.IsVisible==true);
	}

	private void ReturnToModuleSelect()
	{
		StartHeartbeatLoop();
		HandleHeartbeatResult();
		ShowModuleSelect();
	}

	private void HandleHeartbeatResult()
	{
		MainViewModel.RefreshLicensePresentation();
		moduleSelectWindow?.RefreshLicenseHeader();
		(douyinWindow?.DataContext as global::App.DiskPhotos.GatedViewModelBase)?.NotifyStatusChanged();
		(diskPhotoWindow?.DataContext as global::App.DiskPhotos.GatedViewModelBase)?.NotifyStatusChanged();
		(toolboxWindow?.DataContext as global::App.DiskPhotos.MaintenanceViewModel)?.NotifyStatusChanged();
		(fileRepairWindow?.DataContext as global::App.DiskPhotos.RecoveryViewModel)?.NotifyDetailsChanged();
	}

	private void ExpiredLicense_MembershipChanged(object? sender,EventArgs e)
	{
		StartHeartbeatLoop();
		HandleHeartbeatResult();
	}

	public void ShowModuleSelect()
	{
		mainWindow?.Hide();
		if(moduleSelectWindow==null)
		{
			moduleSelectWindow=new ModuleSelectWindow(MainViewModel.License,MainViewModel.Auth,MainViewModel.LicenseMachineHash,modules);
			moduleSelectWindow.WorkspaceChosen+=ModuleSelectWindow_WorkspaceChosen;
			moduleSelectWindow.LogoutRequested+=LogoutRequested;
			moduleSelectWindow.MembershipChanged+=ExpiredLicense_MembershipChanged;
			// Closing this window, as opposed to hiding it, ends the application.
			moduleSelectWindow.Closed+=(_,_)=>TerminateForSupersededAuth();
		}
		moduleSelectWindow.RefreshLicenseHeader();
		// Application.MainWindow is kept pointing at whichever shell window is currently shown.
		MainWindow=moduleSelectWindow;
		moduleSelectWindow.Show();
		moduleSelectWindow.Activate();
	}

	private async void ModuleSelectWindow_WorkspaceChosen(object? sender,ProductModule selectedModule)
	{
		// Only one module open may run at a time, so a second request just shows a hint.
		if(!Negate(isOpeningModule))
		{
			moduleSelectWindow?.ShowHint(LocalizedStrings.ary());
			return;
		}
		isOpeningModule=true;
		// The token is compared with moduleOpenId later. A newer open, CloseAllModuleWindows or
		// shutdown bumps the counter and invalidates this attempt.
		int selectedWorkspaceToken=Interlocked.Increment(ref moduleOpenId);
		try
		{
			await EnterWorkspaceAsync(selectedModule,selectedWorkspaceToken);
		}
		catch (Exception ex)
		{
			if(EnsureCurrentWorkspace(selectedWorkspaceToken))moduleSelectWindow?.ShowHint(LocalizedStrings.arZ()+ex.Message);
		}
		finally
		{
			// Only the current attempt clears the busy flag. Whoever superseded it has already
			// cleared the flag through AckModalOpened.
			if (EnsureCurrentWorkspace(selectedWorkspaceToken)) isOpeningModule = false;
		}
	}

	private async Task EnterWorkspaceAsync(ProductModule selectedModule,int selectedWorkspaceToken)
	{
		if (selectedModule == ProductModule.WeChat)
		{
			moduleSelectWindow?.ShowHint(LocalizedStrings.arY());
			// This succeeds only if entering the workspace succeeded and this attempt is still
			// current.
			if(!await AndAsync(MainViewModel.EnterWeChatWorkspaceAsync(),()=>EnsureCurrentWorkspace(selectedWorkspaceToken)))
			{
				if(EnsureCurrentWorkspace(selectedWorkspaceToken))moduleSelectWindow?.ShowHint(MainViewModel.StatusMessage);
				return;
			}

			moduleSelectWindow?.ShowHint(string.Empty);
		}
		if(!EnsureCurrentWorkspace(selectedWorkspaceToken))return;
		(shellCoordinator??throw new InvalidOperationException()).HandleModule(selectedModule);
	}

	private void OpenQzoneWindow()
	{
		moduleSelectWindow?.Hide();
		qzoneWindows.Open(()=>new QzonePhotoRecoveryWindow(new global::AdbBackup.WindowAttachHandler(CreateQzoneViewModel)));
	}

	private void OpenModule(ProductModule module)
	{
		if(module==ProductModule.Douyin)
		{
			if(douyinWindow==null)
			{
				douyinWindow=new DouyinRecoveryWindow(new global::DiskPhotoRecovery.ViewModels.RecoveryViewModel(SharedDeliveryGate));
				douyinWindow.ReturnHomeRequested+=ReturnHomeFromModule_Requested;
				douyinWindow.Closed+=(_,_)=>TerminateForSupersededAuth();
			}
			ShowModuleWindow(douyinWindow);
			return;
		}
		if(module==ProductModule.DiskPhoto)
		{
			if(diskPhotoWindow==null)
			{
				diskPhotoWindow=new DiskPhotoRecoveryWindow(new global::DiskPhotoRecovery.ViewModels.PhotoRecoveryViewModel(SharedDeliveryGate));
				diskPhotoWindow.ReturnHomeRequested+=ReturnHomeFromModule_Requested;
				diskPhotoWindow.Closed+=(_,_)=>TerminateForSupersededAuth();
			}
			ShowModuleWindow(diskPhotoWindow);
			return;
		}
		if(module==ProductModule.SystemToolbox)
		{
			if(toolboxWindow==null)
			{
				toolboxWindow=new SystemToolboxWindow(new global::App.DiskPhotos.MaintenanceViewModel(SharedDeliveryGate));
				toolboxWindow.ReturnHomeRequested+=ReturnHomeFromModule_Requested;
				toolboxWindow.Closed+=(_,_)=>TerminateForSupersededAuth();
			}
			ShowModuleWindow(toolboxWindow);
			return;
		}
		if(module==ProductModule.FileRepair)
		{
			if(fileRepairWindow==null)
			{
				fileRepairWindow=new FileRepairWindow(new global::App.DiskPhotos.RecoveryViewModel(SharedDeliveryGate));
				fileRepairWindow.ReturnHomeRequested+=ReturnHomeFromModule_Requested;
				fileRepairWindow.Closed+=(_,_)=>TerminateForSupersededAuth();
			}
			ShowModuleWindow(fileRepairWindow);
			return;
		}
		// Any module not matched above uses the shared main window. Only GeneralData and Qq switch
		// its workspace here.
		moduleSelectWindow?.Hide();
		if(mainWindow==null)
		{
			mainWindow=new MainWindow{DataContext=MainViewModel};
			mainWindow.Closed+=(_,_)=>TerminateForSupersededAuth();
		}
		MainWindow=mainWindow;
		mainWindow.Show();
		mainWindow.Activate();
		if(module==ProductModule.GeneralData)
		{
			MainViewModel.EnterGeneralDataWorkspace();
			return;
		}
		if(module==ProductModule.Qq)
		{
			MainViewModel.EnterQqWorkspace();
		}
	}

	/// <summary>
	/// This single gate is created lazily and shared by the four module windows, and it is disposed
	/// in ShutdownAsync. Qzone view models create their own gates.
	/// </summary>
	private DeliveryGate SharedDeliveryGate => deliveryGate??=new DeliveryGate(MainViewModel.License,MainViewModel.Auth);

	private void ShowModuleWindow(Window window)
	{
		window.Show();
		MainWindow=window;
		moduleSelectWindow?.Hide();
		window.Activate();
	}

	private void ReturnHomeFromModule_Requested(object? sender,EventArgs e)
	{
		Window? window=sender as Window;
		window?.Hide();
		ShowModuleSelect();
	}

	internal static bool IsCurrentOpen(int token,int currentToken,bool shuttingDown)
	{
		return !shuttingDown&&token==currentToken;
	}

	internal static bool Negate(bool value)
	{
		return !value;
	}

	internal static async Task<bool> AndAsync(Task<bool> task,Func<bool> condition)
	{
		return await task&&condition();
	}

	private bool EnsureCurrentWorkspace(int token)
	{
		// Once shutdown has started, every token counts as stale.
		return token==Volatile.Read(ref moduleOpenId)&&!shutdownStarted;
	}

	private void AckModalOpened()
	{
		Interlocked.Increment(ref moduleOpenId);
		isOpeningModule=false;
	}

	private void TerminateForSupersededAuth()
	{
		// The first caller wins. Later closes of other windows do not start a second shutdown.
		if (shutdownStarted) return;
		AckModalOpened();
		shutdownStarted=true;
		_=ShutdownAsync();
	}

	internal static bool IsExpectedArg(string? value)
	{
		return string.Equals(value,LocalizedStrings.o(),StringComparison.Ordinal);
	}

	private static bool IsDecryptCommandEnabled()
	{
		return string.Equals(Environment.GetEnvironmentVariable(LocalizedStrings.P()),LocalizedStrings.o(),StringComparison.Ordinal);
	}

	internal static bool IsUnrestricted(ProductModule module)
	{
		// Values 3 through 7 are restricted. The unsigned cast makes values below 3 wrap to large
		// numbers. For example, module 2 gives 4294967295, which is unrestricted, module 7 gives
		// 4, which is restricted, and module 8 gives 5, which is unrestricted.
		bool restricted=(uint)((int)module-3)<=4u;
		return !restricted;
	}

	internal static ValueTask<global::App.Records.RecoverySnapshot> GetKeyInfoAsync(global::App.Records.IDeviceReader? source,TimeSpan timeout,CancellationToken cancellationToken)
	{
		// Without a source this returns an all-zero result at once and never waits.
		if(source==null)return ValueTask.FromResult(new global::App.Records.RecoverySnapshot(0,0,0,0,false));
		// The timeout is capped at 30 seconds, so 45 s becomes 30 s while 10 s stays 10 s.
		TimeSpan limitedTimeout=timeout>TimeSpan.FromSeconds(30)?TimeSpan.FromSeconds(30):timeout;
		return source.ReadTimeoutAsync(limitedTimeout,cancellationToken);
	}

	private void OpenRecoveryStore()
	{
		try
		{
			global::Acceptance.ResolutionResult<global::Auth.Keys.InstallationKeyStore> result=global::Auth.Keys.InstallationKeyStore.Open(CacheKeyBuilder.InstallationKeyPath());
			if(!result.IsSuccess||result.Value==null)
			{
				// On failure the message is kept so that Qzone view models can report it later.
				storeErrorMessage=result.Error?.Code??LocalizedStrings.p();
				return;
			}
			recoveryStore=result.Value!;
			keyInfoSource=new global::Auth.Keys.ProfileOwnerStore(CacheKeyBuilder.ProfileOwnerRegistryPath(),recoveryStore,new OwnedDirectoryTreeCleaner(),new global::App.Http.DiskWriteProbe(),TimeProvider.System);
		}
		catch
		{
			// A partly opened store is disposed and both fields are cleared, so later null checks
			// treat the store as absent.
			storeErrorMessage=LocalizedStrings.Q();
			recoveryStore?.Dispose();
			recoveryStore=null;
			keyInfoSource=null;
		}
	}

	private global::App.DiskPhotos.ExtractionViewModel CreateQzoneViewModel(ContentControl host)
	{
		// Each Qzone view model opens a separate store instead of reusing recoveryStore.
		global::Acceptance.ResolutionResult<global::Auth.Keys.InstallationKeyStore> result=global::Auth.Keys.InstallationKeyStore.Open(CacheKeyBuilder.InstallationKeyPath());
		if(!result.IsSuccess||result.Value==null)
		{
			return CreateUnavailableViewModel(result.Error?.Code??storeErrorMessage??LocalizedStrings.Q());
		}
		global::Auth.Keys.InstallationKeyStore store=result.Value!;
		try
		{
			global::Auth.Keys.ProfileOwnerStore keyInfo=new global::Auth.Keys.ProfileOwnerStore(CacheKeyBuilder.ProfileOwnerRegistryPath(),store,new OwnedDirectoryTreeCleaner(),new global::App.Http.DiskWriteProbe(),TimeProvider.System);
			global::Acceptance.RetryExecutor sessionClock=new global::Acceptance.RetryExecutor(TimeProvider.System,null);
			global::Auth.Keys.ImageCache cache=new global::Auth.Keys.ImageCache(new global::Auth.Keys.ClientFactory(),sessionClock,global::App.Records.AlbumRequestBuilder.EligibleKeys,67108864);
			global::Acceptance.QzoneSignInClient client=new global::Acceptance.QzoneSignInClient(host,keyInfo,new global::App.Http.ContentControlViewFactory(),new global::App.Http.ProcessExitWaiter(),TimeProvider.System);
			SessionFactory sessionFactory=new SessionFactory(sessionClock,new global::Auth.Keys.DeliveryGateAdapter(new DeliveryGate(MainViewModel.License,MainViewModel.Auth),LocalizedStrings.q()),new global::Auth.Keys.PhotoReportPublisher(CacheKeyBuilder.DataDirectory(),store,TimeProvider.System),TimeProvider.System);
			// From here on the holder owns the store. The catch below disposes the store only when
			// construction fails before anything owns it.
			StoreHolder storeHolder=new StoreHolder(store);
			return global::App.DiskPhotos.ExtractionViewModel.CreateForTesting(client,NullRecoveryService.Instance,cache,NullRecoveryService.Instance,new global::App.DiskPhotos.PasswordDialogRequester(),new global::App.DiskPhotos.ExportConfirmationLoader(),new global::App.DiskPhotos.DispatcherActionRunner(Dispatcher),TimeProvider.System,sessionFactory,storeHolder);
		}
		catch
		{
			store.Dispose();
			return CreateUnavailableViewModel(LocalizedStrings.Q());
		}
	}

	private global::App.DiskPhotos.ExtractionViewModel CreateUnavailableViewModel(string message)
	{
		return new global::App.DiskPhotos.ExtractionViewModel(new UnavailableRecoveryClient(message),NullRecoveryService.Instance,NullRecoveryService.Instance,NullRecoveryService.Instance,new global::App.DiskPhotos.PasswordDialogRequester(),new global::App.DiskPhotos.ExportConfirmationLoader(),new global::App.DiskPhotos.DispatcherActionRunner(Dispatcher),TimeProvider.System);
	}

	private void QzoneWindow_Closed(object? sender,EventArgs e)
	{
		if(!shutdownStarted)ShowModuleSelect();
	}

	private async Task ClosePhotoRecoveryWindowsAsync(QzonePhotoWindowCloseReason reason)
	{
		qzoneWindows.RequestCloseAll(reason);
		try
		{
			// This waits up to 11 seconds for Qzone windows to close. A timeout is ignored so
			// shutdown can still proceed, and ConfigureAwait(true) resumes on the dispatcher.
			await qzoneWindows.WhenAllClosed().WaitAsync(TimeSpan.FromSeconds(11)).ConfigureAwait(true);
		}
		catch (TimeoutException)
		{
		}
	}

	/// <summary>
	/// The order is: stop module work, dispose the gate, close the coordinator's windows, release
	/// the store, then end the process.
	/// </summary>
	private async Task ShutdownAsync()
	{
		(mainWindow?.DataContext as MainViewModel)?.CancelOneClickRecovery();
		await Task.WhenAll(
			douyinWindow?.StartRecoveryAsync()??Task.CompletedTask,
			diskPhotoWindow?.RunRecoveryAsync()??Task.CompletedTask,
			toolboxWindow?.LoadAsync()??Task.CompletedTask,
			fileRepairWindow?.RunRepairAsync()??Task.CompletedTask);
		if(deliveryGate!=null)await deliveryGate.DisposeAsync();
		if(shellCoordinator!=null)await shellCoordinator.RequestClose(QzonePhotoWindowCloseReason.Shutdown);
		await CleanupAsync();
		Shutdown();
	}

	private async Task CleanupAsync()
	{
		// ShutdownAsync, the decrypt command and OnExit all reach this method, and the flag makes
		// it run only once.
		if(cleanupStarted)return;
		cleanupStarted=true;
		// The background task is drained first, and its faults are ignored.
		await ObserveClosureAsync(backgroundTask).ConfigureAwait(false);
		try
		{
			if(shellCoordinator!=null)await shellCoordinator.EnsureSynced().ConfigureAwait(false);
			else await Task.Run(async()=>await GetKeyInfoAsync(keyInfoSource,TimeSpan.FromSeconds(30),CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(false);
		}
		catch
		{
		}
		recoveryStore?.Dispose();
		recoveryStore=null;
		keyInfoSource=null;
	}

	private async static Task ObserveClosureAsync(Task closed)
	{
		try
		{
			await closed.ConfigureAwait(false);
		}
		catch
		{
		}
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// Command modes never set up the heartbeat, the Qzone subscription or temp files, so they
		// skip that teardown.
		if(isCliMode||isDecryptCommandMode)
		{
			base.OnExit(e);
			return;
		}
		StopHeartbeatLoop();
		qzoneWindows.Closed-=QzoneWindow_Closed;
		// Cleanup runs synchronously only if no earlier path has started it.
		if(!cleanupStarted)CleanupAsync().GetAwaiter().GetResult();
		TempFileManager.ForceCleanupAll();
		base.OnExit(e);
	}

	private sealed class SessionFactory : global::AdbBackup.IWindowProvider
	{
		private readonly global::Acceptance.RetryExecutor sessionClock;

		private readonly global::App.Records.IAccountSource deliveryClient;

		private readonly global::Acceptance.IEnvelopeSender sessionStore;

		private readonly TimeProvider timeProvider;

		internal SessionFactory(global::Acceptance.RetryExecutor sessionClock,global::App.Records.IAccountSource deliveryClient,global::Acceptance.IEnvelopeSender sessionStore,TimeProvider timeProvider)
		{
			this.sessionClock=sessionClock;
			this.deliveryClient=deliveryClient;
			this.sessionStore=sessionStore;
			this.timeProvider=timeProvider;
		}

		public global::AdbBackup.ISessionHandle GetWindow(global::Acceptance.TokenSession account)
		{
			global::Acceptance.PhotoRequestClient session=new global::Acceptance.PhotoRequestClient(account,new global::Acceptance.HttpWriterFactory(),sessionClock,timeProvider);
			global::Acceptance.ListedPhotos state=new global::Acceptance.ListedPhotos();
			return new SessionScope(session,new global::Acceptance.RecycleBinQuery(session,state),new global::Acceptance.PhotoRestoreStepRunner(account,session,state,deliveryClient,sessionStore,timeProvider));
		}
	}

	private sealed class StoreHolder : global::App.DiskPhotos.IWindowLifetime, IAsyncDisposable
	{
		private global::Auth.Keys.InstallationKeyStore? store;

		internal StoreHolder(global::Auth.Keys.InstallationKeyStore store)
		{
			// A null store throws at construction.
			this.store=store??throw new ArgumentNullException(LocalizedStrings.agp());
		}

		public ValueTask DisposeAsync()
		{
			// Exchanging the field for null makes the store dispose at most once, even across
			// repeated or concurrent calls.
			Interlocked.Exchange(ref store,null)?.Dispose();
			return ValueTask.CompletedTask;
		}
	}

	private sealed class SessionScope : global::AdbBackup.ISessionHandle, IAsyncDisposable
	{
		private global::Acceptance.PhotoRequestClient? session;

		private readonly global::Acceptance.IAlbumQuery store;

		private readonly global::Acceptance.IStepRunner policy;

		internal SessionScope(global::Acceptance.PhotoRequestClient session,global::Acceptance.IAlbumQuery store,global::Acceptance.IStepRunner policy)
		{
			this.session=session;
			this.store=store;
			this.policy=policy;
		}

		public global::Acceptance.IAlbumQuery GetSessionInfo() => store;

		public global::Acceptance.IStepRunner GetSessionState() => policy;

		public ValueTask DisposeAsync()
		{
			// Exchanging the field for null makes the session dispose at most once.
			return Interlocked.Exchange(ref session,null)?.DisposeAsync()??ValueTask.CompletedTask;
		}
	}

	/// <summary>
	/// Every request fails, carrying the message given at construction.
	/// </summary>
	private sealed class UnavailableRecoveryClient : global::App.DiskPhotos.LoaderBase, IAsyncDisposable
	{
		private readonly string message;

		internal UnavailableRecoveryClient(string message)
		{
			this.message=message;
		}

		public override Task<global::App.Records.FlaggedRecord> ConnectAsync(string account,Guid sessionId,CancellationToken cancellationToken)
		{
			return Task.FromResult(new global::App.Records.FlaggedRecord(false,null,message));
		}

		public override Task<global::App.Records.NullableFlaggedRecord> OpenAsync(global::Acceptance.TokenSession account,CancellationToken cancellationToken)
		{
			return Task.FromResult(new global::App.Records.NullableFlaggedRecord(false,default(global::Acceptance.Priority?),LocalizedStrings.ajh()));
		}

		public override ValueTask DisconnectAsync(CancellationToken cancellationToken)
		{
			return ValueTask.CompletedTask;
		}

		public override ValueTask DisposeAsync()
		{
			return ValueTask.CompletedTask;
		}
	}

	/// <summary>
	/// One shared instance answers every call with a failed result or an empty page and stores
	/// nothing.
	/// </summary>
	private sealed class NullRecoveryService : global::Acceptance.IAlbumQuery, global::App.Records.IRecordStore, global::Acceptance.IStepRunner
	{
		private static readonly NullRecoveryService instance=new NullRecoveryService();

		internal static NullRecoveryService Instance => instance;

		public void Remove(Guid sessionId)
		{
		}

		public Task<global::Acceptance.ResolutionResult<global::App.Records.MediaPayload>> LoadRecordAsync(Guid sessionId,global::App.Records.MediaAssetContract request,CancellationToken cancellationToken)
		{
			return Task.FromResult(new global::Acceptance.ResolutionResult<global::App.Records.MediaPayload>(false,null,new global::Acceptance.ErrorInfo(LocalizedStrings.aiH(),null,null)));
		}

		public Task<global::App.Records.PageLoadResult<global::Acceptance.AlbumItem>> GetItemsAsync(global::Acceptance.Priority session,CancellationToken cancellationToken)
		{
			return Task.FromResult(EmptyPage<global::Acceptance.AlbumItem>());
		}

		public Task<global::App.Records.PageLoadResult<global::Acceptance.AlbumTrack>> GetAlbumTracksAsync(global::Acceptance.Priority session,string sourceAlbumId,CancellationToken cancellationToken)
		{
			return Task.FromResult(EmptyPage<global::Acceptance.AlbumTrack>());
		}

		public Task<global::App.Records.PageLoadResult<global::Acceptance.Album>> GetAlbumPhotos(global::Acceptance.Priority session,CancellationToken cancellationToken)
		{
			return Task.FromResult(EmptyPage<global::Acceptance.Album>());
		}

		public Task<global::Acceptance.BatchRequest> RunStep(global::Acceptance.Section request,CancellationToken cancellationToken)
		{
			return Task.FromResult(new global::Acceptance.BatchRequest(global::Acceptance.ExportResultKind.Two,LocalizedStrings.aiH(),request.Link.Page,request.Root.ServerAccountId,false,global::Acceptance.StageKind.Zero,Array.Empty<global::Acceptance.PageLayout>(),global::Acceptance.StepState.Zero,null));
		}

		private static global::App.Records.PageLoadResult<T> EmptyPage<T>()
		{
			return new global::App.Records.PageLoadResult<T>(Array.Empty<T>(),global::App.Records.SearchScope.Unavailable,null,0,0,new global::Acceptance.ErrorInfo(LocalizedStrings.aiH(),null,null),null);
		}
	}
}
