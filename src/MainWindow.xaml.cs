/*
 * Runs one window that both enforces the rules and hosts the PIN-gated parent editor. A 500 ms
 * timer samples the foreground app, adds the time since the last tick to screen-time totals, saves
 * them at most every 20 seconds when they changed, and minimizes a selected app while a schedule
 * is active or its daily limit is reached. All state lives in one immutable DeviceSettings record
 * that each change replaces through `with`, saving it before assigning it back. Parent actions
 * need parentUnlocked. Async ones capture lockVersion first and drop their result if a lock,
 * minimize, session lock or close bumped it meanwhile, and busy flags stop Paddle, Store and relay
 * calls from overlapping.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxleTro.Core;
namespace IxleTro.App;
public partial class MainWindow:Window{
    private readonly LocalSettings store;
    private readonly StorePro pro;
    /// <summary>
    /// Only whole replacements happen here. Comparing a value captured before an await with the
    /// current one shows whether another action replaced it in between.
    /// </summary>
    private DeviceSettings settings;
    /// <summary>
    /// Holds the editor's pending app list, bound to AppsList. Enforcement never reads it; it reads
    /// applications, which is rebuilt only from saved rules.
    /// </summary>
    private readonly ObservableCollection<string>draftApplications=[];
    private readonly DispatcherTimer monitor=new(){Interval=TimeSpan.FromMilliseconds(500)};
    private readonly ScreenTime screenTime;
    /// <summary>
    /// Previous tick's wall-clock time. Together with lastApp and lastStamp, it lets each tick
    /// credit the interval since the last one to the app that was in front then.
    /// </summary>
    private DateTime lastSample;
    /// <summary>
    /// usageDirty marks totals not yet saved. While sessionLocked is true, no foreground app is
    /// read. lockVersion is a generation counter that async handlers compare to detect a lock
    /// during their await.
    /// </summary>
    private string? lastApp;private bool usageDirty;private bool sessionLocked;private bool parentUnlocked;private int lockVersion;
    /// <summary>
    /// The enforced set, matched case-insensitively because Windows paths are.
    /// </summary>
    private HashSet<string>applications=new(StringComparer.OrdinalIgnoreCase);
    private string? lastMinimized;
    /// <summary>
    /// Stopwatch timestamps are monotonic, so measured intervals and the 20-second save throttle
    /// ignore wall-clock changes.
    /// </summary>
    private long lastStamp=Stopwatch.GetTimestamp();private long lastFlush=Stopwatch.GetTimestamp();
    /// <summary>
    /// The last-check times throttle the refreshes that run on window activation. The busy flags
    /// keep each service to one call at a time.
    /// </summary>
    private bool paddleBusy;private DateTimeOffset lastPaddleCheck;
    private bool storeBusy;private DateTimeOffset lastStoreCheck;private bool linkBusy;private DateTimeOffset lastRelayCheck;
    /// <summary>
    /// Activation refreshes the Store state first, then Paddle. Settings must load before
    /// ScreenTime is built from the saved usage, and InitializeComponent must run before any named
    /// control is touched.
    /// </summary>
    internal MainWindow(LocalSettings store){
        this.store=store;pro=new(this);Activated+=async(_,_)=>{await RefreshProOnActivation();await RefreshPaddleOnActivation();};
        settings=store.Load();screenTime=new(settings.Usage);InitializeComponent();AppsList.ItemsSource=draftApplications;
        SetApplicationRules();ShowGate();monitor.Tick+=(_,_)=>UpdateMonitor();monitor.Start();
        // Minimizing the window relocks the parent editor.
        StateChanged+=(_,_)=>{if(WindowState==WindowState.Minimized)LockParentSettings();};
        Microsoft.Win32.SystemEvents.SessionSwitch+=OnSessionSwitch;
        // Bumping lockVersion makes pending async work discard its result, and the final flush
        // keeps unsaved time. Unsubscribing matters because SystemEvents is static and would
        // otherwise keep referencing this window.
        Closed+=(_,_)=>{lockVersion++;monitor.Stop();FlushUsage();Microsoft.Win32.SystemEvents.SessionSwitch-=OnSessionSwitch;};
        // One sample runs at once so the status is filled before the first 500 ms tick.
        UpdateMonitor();
    }
    /// <summary>
    /// Call after every change to settings.Rules, so that enforcement and the summary follow the
    /// saved rules rather than the draft.
    /// </summary>
    private void SetApplicationRules(){
        applications=settings.Rules.Applications.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Summary.Text=$"{Describe("Bedtime",settings.Rules.Bedtime)}\n{Describe("School hours",settings.Rules.School)}\n{applications.Count} selected apps";
    }
    /// <summary>
    /// Example: an enabled weekday schedule from 21:00 to 07:00 gives "Bedtime · Weekdays ·
    /// 21:00–07:00". Any Days value other than Weekdays or Weekends is shown as "Every day".
    /// </summary>
    private static string Describe(string name,Schedule schedule)
        =>schedule.Enabled?$"{name} · {(schedule.Days==ScheduleDays.Weekdays?"Weekdays":schedule.Days==ScheduleDays.Weekends?"Weekends":"Every day")} · {schedule.Start:HH\\:mm}–{schedule.End:HH\\:mm}":$"{name} · Off";
    private void UpdateMonitor(){
        var now=DateTime.Now;var stamp=Stopwatch.GetTimestamp();
        // With the session locked or no apps chosen, the result is null, so that interval is
        // recorded with no app.
        var foreground=sessionLocked||applications.Count==0?null:ForegroundMonitor.ReadSelected(applications);
        // Record gets the previous app and the monotonic elapsed time; its result is OR-ed in so a
        // change stays pending until the next successful save.
        usageDirty|=screenTime.Record(lastSample,now,lastApp,foreground?.Path,Stopwatch.GetElapsedTime(lastStamp,stamp));
        lastSample=now;lastStamp=stamp;lastApp=foreground?.Path;
        if(Stopwatch.GetElapsedTime(lastFlush,stamp)>=TimeSpan.FromSeconds(20))FlushUsage();
        var active=settings.Rules.ActiveSchedules(now);
        var today=DateOnly.FromDateTime(now);
        // The limit is checked against the foreground app's own total for today, so it applies per
        // app. Example: 90 minutes becomes 5,400,000 ms, computed in long.
        var overLimit=settings.Rules.DailyMinutes is {}limit&&foreground!=null&&screenTime.Milliseconds(today,foreground.Path)>=limit*60000L;
        // A schedule message wins over the limit message, and both win over the setup hints.
        Status.Text=active.Length!=0&&applications.Count!=0?string.Join(" and ",active)+" active.":overLimit?"A daily limit has been reached.":applications.Count==0?"Choose apps in parent settings.":"No schedule is active right now.";
        // Nothing is being enforced, so the last-minimized note is hidden.
        if(active.Length==0&&!overLimit)lastMinimized=null;
        // overLimit already implies a foreground app, so the null-forgiving operators hold. Usage
        // is saved right away when a limit forces the minimize, so the total that reached the
        // limit survives a crash.
        if((foreground!=null&&active.Length!=0||overLimit)&&ForegroundMonitor.MinimizeApp(foreground!)){lastMinimized=Path.GetFileNameWithoutExtension(foreground!.Path);if(overLimit)FlushUsage();}
        // Only a paired child device gets the share button.
        ShareUsageButton.Visibility=settings.Link is{IsParent:false}?Visibility.Visible:Visibility.Collapsed;
        LastAction.Visibility=lastMinimized==null?Visibility.Collapsed:Visibility.Visible;
        if(lastMinimized!=null)LastAction.Text="Last minimized app · "+lastMinimized;
        // Automatic relay sync is started without awaiting, at most every two minutes; SyncFamily
        // stamps lastRelayCheck itself.
        if(settings.Link!=null&&!linkBusy&&DateTimeOffset.UtcNow-lastRelayCheck>=TimeSpan.FromMinutes(2))_=SyncFamily(true);
    }
    /// <summary>
    /// lastFlush resets even when nothing is saved or the save fails, so a failed save is retried
    /// 20 seconds later while usageDirty stays true.
    /// </summary>
    private void FlushUsage(){
        lastFlush=Stopwatch.GetTimestamp();if(!usageDirty)return;
        try{var updated=settings with{Usage=screenTime.Days};store.Save(updated);settings=updated;usageDirty=false;}
        catch(Exception error)when(error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException){Summary.Text="Screen time couldn’t be saved. IxleTro will retry.";}
    }
    /// <summary>
    /// Lists today and the six days before it, each summing every app recorded that day. Example:
    /// 5,400,000 ms shows as "1h 30m". The per-app lines use only the enforced set, with minutes
    /// truncated.
    /// </summary>
    private void ShowUsage(object sender,RoutedEventArgs e){
        if(!parentUnlocked)return;
        var today=DateOnly.FromDateTime(DateTime.Now);
        var days=Enumerable.Range(0,7).Select(offset=>{var day=today.AddDays(-offset);var total=screenTime.Days.TryGetValue(day,out var values)?values.Values.Sum():0L;return $"{day:ddd, MMM d} · {TimeSpan.FromMilliseconds(total):h\\h\\ m\\m}";});
        var apps=applications.OrderBy(Path.GetFileName).Select(path=>$"{Path.GetFileNameWithoutExtension(path)} · {screenTime.Milliseconds(today,path)/60000} min today");
        MessageBox.Show(string.Join("\n",days.Concat(apps)),"Screen time",MessageBoxButton.OK);
    }
    private async void Unlock(object sender,RoutedEventArgs e){
        var pin=Pin.Password;
        // A new PIN is created only when both boxes match; later unlocks ignore the confirmation
        // box.
        if(settings.Pin is null&&pin!=Confirmation.Password){PinFeedback.Text="Enter the same PIN twice.";return;}
        // The PIN and lockVersion are captured, and the boxes cleared, before the PIN work moves
        // to the thread pool.
        var knownPin=settings.Pin;var version=lockVersion;
        Pin.Clear();Confirmation.Clear();UnlockButton.IsEnabled=false;
        try{
            // Each branch yields the PIN state to store and an error message, which is null on
            // success.
            var update=await Task.Run(()=>knownPin is null?(ParentPin.Create(pin),null):knownPin.TryUnlock(pin,DateTimeOffset.UtcNow));
            // A lock during the check discards the outcome, so an earlier attempt can't open a
            // relocked editor.
            if(version!=lockVersion)return;
            var updated=settings with{Pin=update.Pin};
            // The returned PIN state is saved before the message is examined, so it persists even
            // when the PIN is rejected.
            store.Save(updated);settings=updated;
            if(update.Error!=null){PinFeedback.Text=update.Error;return;}
            parentUnlocked=true;Gate.Visibility=Visibility.Collapsed;RulesEditor.Visibility=Visibility.Visible;RulesFeedback.Text="";
            // Every editor field is refilled from saved settings, which drops any unsaved edits
            // from an earlier unlock.
            DailyLimit.Text=settings.Rules.DailyMinutes?.ToString(CultureInfo.InvariantCulture)??"";OllamaModel.Text=settings.OllamaModel??"";UpdatePaddleButtons();WebsiteRules.Text=string.Join(Environment.NewLine,settings.Rules.Web??[]);SetFields(settings.Rules.Bedtime,BedtimeEnabled,BedtimeDays,BedtimeStart,BedtimeEnd);SetFields(settings.Rules.School,SchoolEnabled,SchoolDays,SchoolStart,SchoolEnd);
            draftApplications.Clear();foreach(var app in settings.Rules.Applications)draftApplications.Add(app);
            BedtimeEnabled.Focus();
        }
        catch(ArgumentException error){PinFeedback.Text=error.Message;}
        catch(Exception error)when(error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException){PinFeedback.Text="Couldn’t save the parent settings.";}
        finally{UnlockButton.IsEnabled=true;}
    }
    /// <summary>
    /// The confirmation box appears only while no PIN exists yet.
    /// </summary>
    private void ShowGate(){
        var noPin=settings.Pin is null;
        Gate.Visibility=Visibility.Visible;RulesEditor.Visibility=Visibility.Collapsed;ConfirmationPanel.Visibility=noPin?Visibility.Visible:Visibility.Collapsed;
        PinInstruction.Text=noPin?"Create a PIN with 6 to 12 digits to protect settings in this app.":"Enter the PIN for this device.";
        UnlockButton.Content=noPin?"Create PIN":"Unlock settings";PinFeedback.Text="";
    }
    /// <summary>
    /// SelectedIndex comes straight from the ScheduleDays value, so the combo items (Every day,
    /// Weekdays, Weekends) must stay in the enum's order.
    /// </summary>
    private static void SetFields(Schedule schedule,CheckBox enabled,ComboBox days,TextBox start,TextBox end){
        enabled.IsChecked=schedule.Enabled;days.SelectedIndex=(int)schedule.Days;
        start.Text=schedule.Start.ToString("HH:mm",CultureInfo.InvariantCulture);end.Text=schedule.End.ToString("HH:mm",CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Times must be exact 24-hour HH:mm, so "07:30" parses but "7:30" throws.
    /// </summary>
    private static Schedule ReadFields(string name,CheckBox enabled,ComboBox days,TextBox start,TextBox end){
        if(!TimeOnly.TryParseExact(start.Text,"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsedStart)||!TimeOnly.TryParseExact(end.Text,"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsedEnd))throw new ArgumentException("Use 24-hour times for "+name+".");
        var schedule=new Schedule(parsedStart,parsedEnd,(ScheduleDays)days.SelectedIndex,enabled.IsChecked==true);
        if(!schedule.IsValid)throw new ArgumentException("Choose different start and end times for "+name+".");
        return schedule;
    }
    /// <summary>
    /// After the modal prompt, the pairing id and busy flag are checked again, because the timer
    /// and automatic sync keep running while it is open.
    /// </summary>
    private async void ShareUsage(object sender,RoutedEventArgs e){
        if(settings.Link is not{IsParent:false}child||linkBusy)return;
        if(MessageBox.Show(this,"Send total minutes across selected apps to your paired parent?","Share today’s screen time",MessageBoxButton.OKCancel)!=MessageBoxResult.OK||settings.Link?.Id!=child.Id||linkBusy)return;
        var today=DateOnly.FromDateTime(DateTime.Now);
        // Sums today's time over the saved app list and truncates to whole minutes; 5,430,000 ms
        // sends 90.
        var minutes=settings.Rules.Applications.Sum(path=>screenTime.Milliseconds(today,path))/60000;
        await FamilyAction(async()=>{await child.SendStatus($"{today:yyyy-MM-dd} · {minutes} minutes across selected Windows apps","usage");SafetyFeedback.Text="Screen time sent to the paired parent.";});
    }
    /// <summary>
    /// The text is reviewed only on this device. With a child pairing, and only after confirmation,
    /// just the finding's category goes to the parent.
    /// </summary>
    private async void ReviewSafety(object sender,RoutedEventArgs e){
        var text=TextEntryWindow.Request(this,"Check a message","Paste text to check on this device.");
        if(text==null)return;
        var finding=SafetyCoach.Review(text);
        if(finding==null){SafetyFeedback.Text="No known warning signs were found. Ask a trusted adult if you’re unsure.";return;}
        SafetyFeedback.Text=finding.Category+" · "+finding.Advice;
        if(settings.Link is not{IsParent:false}child||linkBusy)return;
        if(MessageBox.Show(this,"Send only the alert category to the paired parent?",finding.Category,MessageBoxButton.OKCancel)!=MessageBoxResult.OK||settings.Link?.Id!=child.Id||linkBusy)return;
        await FamilyAction(async()=>{await child.SendStatus("Safety alert · "+finding.Category,"safety");SafetyFeedback.Text="Alert sent to the paired parent.";});
    }
    private async void AskAssistant(object sender,RoutedEventArgs e){
        var question=TextEntryWindow.Request(this,"Device rules assistant","Ask about schedules, daily limits or usage.");
        if(question==null)return;
        var now=DateTime.Now;var minutes=applications.Sum(path=>screenTime.Milliseconds(DateOnly.FromDateTime(now),path))/60000;
        // Facts are computed locally and shown first. The model call below can only append to
        // them.
        var facts=SafetyCoach.Answer(question,settings.Rules,minutes,now);SafetyFeedback.Text=facts;
        if(settings.OllamaModel is not{}model)return;
        // When either purchase path is configured, the local-model explanation needs Pro from the
        // Store or from Paddle.
        if(pro.Configured||PaddlePro.Required)if(!pro.Active&&!PaddlePro.Active(settings.Paddle)){SafetyFeedback.Text+="\nActivate IxleTro Pro for the local-model explanation.";return;}
        // The explanation is appended only if the feedback still shows these facts, so newer text
        // is never overwritten. Listed failures leave the facts alone.
        try{var explanation=await LocalModel.Explain(model,facts);if(explanation!=null&&SafetyFeedback.Text==facts)SafetyFeedback.Text=facts+"\nLocal model explanation · "+explanation;}
        catch(Exception error)when(error is IOException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or KeyNotFoundException)
        {}
    }
    private void SaveLocalModel(object sender,RoutedEventArgs e){
        if(!parentUnlocked)return;
        var selected=OllamaModel.Text.Trim();
        // An empty name clears the model and disables local explanations.
        if(selected.Length>0&&!LocalModel.IsValid(selected)){ProFeedback.Text="Enter a valid Ollama model name.";return;}
        try{SaveDevice(settings with{OllamaModel=selected.Length==0?null:selected});ProFeedback.Text=selected.Length==0?"Local model disabled.":"Local model saved for this PC.";}
        catch(Exception error)when(error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException){ProFeedback.Text="Couldn’t save the local model setting.";}
    }
    /// <summary>
    /// Store buttons take precedence: Paddle buttons appear only when Paddle is configured and the
    /// Store is not, and managing or deactivating also needs a saved licence.
    /// </summary>
    private void UpdatePaddleButtons(){
        StoreBuy.Visibility=StoreRestore.Visibility=pro.Configured?Visibility.Visible:Visibility.Collapsed;
        PaddleBuy.Visibility=PaddleActivate.Visibility=PaddlePro.Configured&&!pro.Configured?Visibility.Visible:Visibility.Collapsed;
        PaddleManage.Visibility=PaddleDeactivate.Visibility=PaddlePro.Configured&&!pro.Configured&&settings.Paddle!=null?Visibility.Visible:Visibility.Collapsed;
    }
    private async Task RefreshPaddleOnActivation(){
        // Runs at most every ten minutes, and only for a saved Paddle licence while the Store path
        // is unconfigured.
        if(!PaddlePro.Configured||pro.Configured||settings.Paddle is not{}licence||paddleBusy||DateTimeOffset.UtcNow-lastPaddleCheck<TimeSpan.FromMinutes(10))return;
        paddleBusy=true;lastPaddleCheck=DateTimeOffset.UtcNow;
        // The refreshed licence is saved only if the stored licence is still the one sent, so an
        // activation or deactivation during the await wins.
        try{var checked_=await PaddlePro.Refresh(licence);if(settings.Paddle==licence)SaveDevice(settings with{Paddle=checked_});}
        catch(Exception error)when(PaddleError(error)){}
        finally{paddleBusy=false;}
    }
    private void BuyPaddle(object s,RoutedEventArgs e){
        if(!parentUnlocked||!PaddlePro.Configured||pro.Configured)return;
        try{PaddlePro.OpenCheckout();}catch(System.ComponentModel.Win32Exception){ProFeedback.Text="Couldn’t open the browser for checkout.";}
    }
    private async void ActivatePaddle(object s,RoutedEventArgs e){
        if(!parentUnlocked||!PaddlePro.Configured||pro.Configured||paddleBusy)return;
        var key=TextEntryWindow.Request(this,"Activate Paddle licence","Enter the HF licence key from IxleTro checkout.");
        if(key==null||!parentUnlocked||paddleBusy)return;
        // Only the same key can be re-activated while a licence is stored, ignoring case and
        // surrounding spaces.
        if(settings.Paddle is{}current&&!string.Equals(key.Trim(),current.Key,StringComparison.OrdinalIgnoreCase)){ProFeedback.Text="Deactivate this PC’s current Paddle licence before activating another.";return;}
        await PaddleAction(async()=>{
            var device=settings.Paddle?.Device??settings.PaddleDevice;
            // A new device id is 24 random bytes as 48 lowercase hex characters. It is saved
            // before activation so a failed attempt reuses it, and an existing licence's device is
            // preferred.
            if(device==null){device=Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));SaveDevice(settings with{PaddleDevice=device});}
            var license=await PaddlePro.Activate(key,device);
            SaveDevice(settings with{Paddle=license});ProFeedback.Text="IxleTro Pro is active on this PC.";
        });
    }
    private async void ManagePaddle(object s,RoutedEventArgs e){if(!parentUnlocked||settings.Paddle is not{}licence)return;await PaddleAction(()=>PaddlePro.OpenPortal(licence));}
    private async void DeactivatePaddle(object s,RoutedEventArgs e){
        if(!parentUnlocked||settings.Paddle is not{}licence||paddleBusy||MessageBox.Show(this,"Remove the Paddle licence from this PC?","Deactivate Paddle licence",MessageBoxButton.OKCancel)!=MessageBoxResult.OK||!parentUnlocked)return;
        // The licence is cleared locally only after the deactivation call returns.
        await PaddleAction(async()=>{await PaddlePro.Deactivate(licence);SaveDevice(settings with{Paddle=null});ProFeedback.Text="Paddle licence removed from this PC.";});
    }
    /// <summary>
    /// Single-flight wrapper. The two earlier catches show the service's own message, which is why
    /// InvalidOperationException is handled before the generic PaddleError branch, and the buttons
    /// refresh afterwards.
    /// </summary>
    private async Task PaddleAction(Func<Task>action){
        if(paddleBusy)return;paddleBusy=true;
        try{await action();}
        catch(ArgumentException error){ProFeedback.Text=error.Message;}
        catch(InvalidOperationException error){ProFeedback.Text=error.Message;}
        catch(Exception error)when(PaddleError(error)){ProFeedback.Text="Couldn’t reach or save the Paddle licence. Try again.";}
        finally{paddleBusy=false;UpdatePaddleButtons();}
    }
    private static bool PaddleError(Exception error)=>error is IOException or HttpRequestException or OperationCanceledException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or System.ComponentModel.Win32Exception or InvalidOperationException or KeyNotFoundException;
    private async Task RefreshProOnActivation(){
        // At most one Store check every five minutes, and only when the Store path is configured.
        if(!pro.Configured||storeBusy||DateTimeOffset.UtcNow-lastStoreCheck<TimeSpan.FromMinutes(5))return;
        lastStoreCheck=DateTimeOffset.UtcNow;storeBusy=true;
        try{await pro.Restore();}
        catch(Exception error)when(error is InvalidOperationException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException or System.ComponentModel.Win32Exception){ProFeedback.Text="Use a Microsoft Store build with Family Pro configured.";}
        finally{storeBusy=false;}
    }
    private async void BuyPro(object s,RoutedEventArgs e)=>await CheckPro(true);
    private async void RestorePro(object s,RoutedEventArgs e)=>await CheckPro(false);
    /// <summary>
    /// The returned text from the Store call becomes the feedback; a non-Store build surfaces as
    /// one of the listed exceptions.
    /// </summary>
    private async Task CheckPro(bool purchase){
        if(!parentUnlocked||storeBusy)return;
        storeBusy=true;
        try{ProFeedback.Text=purchase?await pro.Purchase():await pro.Restore();}
        catch(Exception error)when(error is InvalidOperationException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException or System.ComponentModel.Win32Exception){ProFeedback.Text="Use a Microsoft Store build with Family Pro configured.";}
        finally{storeBusy=false;}
    }
    private void CreateLink(object sender,RoutedEventArgs e)=>SetLink(true);
    private void JoinLink(object sender,RoutedEventArgs e)=>SetLink(false);
    private void ShowInvitation(object sender,RoutedEventArgs e){
        if(!parentUnlocked||settings.Link is not{IsParent:true}link)return;
        // The invitation is shown through the text window so the parent can copy it for one child
        // device.
        TextEntryWindow.Request(this,"Private child invitation","Share this code privately with one child device.",link.Invite(),true);
    }
    private async void SetLink(bool parent){
        if(!parentUnlocked||linkBusy)return;
        // Only one pairing may exist; it must be forgotten before another is created.
        if(settings.Link!=null){LinkFeedback.Text="Forget the existing pairing before making another one.";return;}
        var version=lockVersion;
        // A parent enters the relay's HTTPS address, and a child enters the parent's invitation.
        var value=TextEntryWindow.Request(this,parent?"Create parent invitation":"Join as a child",parent?"HTTPS address of your IxleTro relay":"Private invitation from the parent device");
        if(string.IsNullOrWhiteSpace(value)||!parentUnlocked||version!=lockVersion)return;
        await FamilyAction(async()=>{
            var link=parent?FamilyLink.Create(value):FamilyLink.Join(value);
            await link.Register();
            // Registration happened, but a lock during it leaves the pairing unsaved.
            if(version!=lockVersion)return;
            SaveDevice(settings with{Link=link});LinkFeedback.Text="Pairing saved.";
            if(link.IsParent)ShowInvitation(this,new());
        });
    }
    private async void PublishLink(object sender,RoutedEventArgs e){
        if(!parentUnlocked||settings.Link is not{IsParent:true}link||linkBusy)return;
        await FamilyAction(async()=>{
            var rules=settings.Rules;
            // Revisions always increase, even if the clock moves back. Example: previous 5000 with
            // the clock at 4000 gives 5001.
            var revision=Math.Max(link.Revision+1,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The new revision is saved before publishing, so a failed publish never lets a later
            // one reuse that number.
            SaveDevice(settings with{Link=link with{Revision=revision}});
            await link.Publish(rules,revision);LinkFeedback.Text="Saved rules published.";
        });
    }
    private async void SyncLink(object sender,RoutedEventArgs e)=>await SyncFamily(false);
    private async Task SyncFamily(bool automatic){
        // A manual sync needs the editor unlocked, while automatic sync also runs locked. The &&
        // binds before ||, so busy or unpaired always returns.
        if(!automatic&&!parentUnlocked||linkBusy||settings.Link is not{}link)return;
        lastRelayCheck=DateTimeOffset.UtcNow;
        var version=lockVersion;
        await FamilyAction(async()=>{
            // Receive yields the updated pairing and either new rules or null when nothing new
            // arrived.
            var (updated,rules)=await link.Receive(settings.Rules);
            // The result is dropped if the pairing was forgotten or replaced; a manual sync is
            // also dropped if the editor was locked.
            if((!automatic&&version!=lockVersion)||settings.Link?.Id!=link.Id)return;
            SaveDevice(settings with{Rules=rules??settings.Rules,Link=updated});
            // Incoming rules are enforced at once, Edge policy is reapplied, and the editor is
            // relocked so a stale draft can't be saved over them.
            if(rules!=null){SetApplicationRules();var warning=ApplyWebRules();LockParentSettings();Status.Text=warning;}
            // The relay is acknowledged only after the received state is saved locally.
            await updated.Acknowledge();
            // A child reports its status after every manual sync, but after an automatic one only
            // when new rules arrived.
            if(!link.IsParent&&(!automatic||rules!=null))await updated.SendStatus($"Windows device · {settings.Rules.Applications.Length} selected apps · {settings.Rules.ActiveSchedules(DateTime.Now).Length} active schedules","device");
            LinkFeedback.Text=updated.ChildReport.Length==0?"Family sync completed.":updated.ChildReport;
        });
    }
    private void ForgetLink(object sender,RoutedEventArgs e){
        if(!parentUnlocked||linkBusy||settings.Link==null)return;
        if(MessageBox.Show(this,"Forget this pairing? The other device keeps its saved rules.","Family sync",MessageBoxButton.OKCancel)!=MessageBoxResult.OK||!parentUnlocked)return;
        try{SaveDevice(settings with{Link=null});LinkFeedback.Text="Pairing removed.";}
        catch(Exception error)when(error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException){LinkFeedback.Text="Couldn’t save the pairing change.";}
    }
    /// <summary>
    /// Save comes first: if it throws, settings keeps its previous value.
    /// </summary>
    private void SaveDevice(DeviceSettings updated){store.Save(updated);settings=updated;}
    /// <summary>
    /// linkBusy is set here but not checked, so callers must test it before calling.
    /// </summary>
    private async Task FamilyAction(Func<Task>work){
        linkBusy=true;LinkFeedback.Text="Contacting relay…";
        try{await work();}catch(Exception error)when(error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException or FormatException or System.Text.Json.JsonException or HttpRequestException or OperationCanceledException){LinkFeedback.Text="Family sync couldn’t complete. Check the relay address and invitation.";}
        finally{linkBusy=false;}
    }
    private void ExportBackup(object sender,RoutedEventArgs e)=>Backup(false);
    private void RestoreBackup(object sender,RoutedEventArgs e)=>Backup(true);
    private async void Backup(bool restore){
        if(!parentUnlocked)return;
        var version=lockVersion;
        // Restore opens an existing file, while export suggests a default name with the same
        // extension.
        FileDialog picker=restore?new OpenFileDialog{CheckFileExists=true}:new SaveFileDialog{FileName="IxleTro-rules.hzfb",DefaultExt="hzfb"};
        picker.Filter="IxleTro rules (*.hzfb)|*.hzfb";
        if(picker.ShowDialog(this)!=true||!parentUnlocked||version!=lockVersion)return;
        var passphrase=PassphraseWindow.Request(this,restore?"Restore saved rules":"Export saved rules");
        if(passphrase==null||!parentUnlocked||version!=lockVersion)return;
        var currentRules=settings.Rules;
        try{
            if(restore){
                // Reading and decryption run off the UI thread, and files over 256 KiB are refused
                // before reading. The current rules and the executable filter go to
                // RuleBackup.Open.
                var restored=await Task.Run(()=>{using var input=File.OpenRead(picker.FileName);if(input.Length>256*1024)throw new InvalidDataException();var data=new byte[input.Length];input.ReadExactly(data);return RuleBackup.Open(data,passphrase!,currentRules,ForegroundMonitor.IsSelectable);});
                if(!parentUnlocked||version!=lockVersion)return;
                // Nothing is replaced until the parent confirms, and the lock is checked again
                // after that modal.
                if(MessageBox.Show(this,"Replace the saved rules on this device?","Restore saved rules",MessageBoxButton.OKCancel)!=MessageBoxResult.OK||!parentUnlocked||version!=lockVersion)return;
                // Restored rules are saved, enforced and pushed to Edge, then the editor is locked
                // so the old draft is discarded.
                var updated=settings with{Rules=restored};store.Save(updated);settings=updated;SetApplicationRules();var warning=ApplyWebRules();LockParentSettings();
                MessageBox.Show("Rules restored. "+warning,"IxleTro");
            }else{
                // Sealing runs off the UI thread on the rules captured before the await, not on
                // whatever is current later.
                var data=await Task.Run(()=>RuleBackup.Seal(currentRules,passphrase!));
                if(!parentUnlocked||version!=lockVersion)return;
                await File.WriteAllBytesAsync(picker.FileName,data);RulesFeedback.Text="Encrypted backup saved.";
            }
        }catch(Exception error)when(error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException or System.Text.Json.JsonException or InvalidDataException){RulesFeedback.Text="The backup couldn’t be opened or saved. Check the file and passphrase.";}
    }
    /// <summary>
    /// An empty daily limit means none; website rules are one per line, blank lines dropped.
    /// </summary>
    private void SaveRules(object sender,RoutedEventArgs e){
        if(!parentUnlocked)return;
        var limitText=DailyLimit.Text.Trim();int? limit=null;
        if(limitText.Length!=0){if(!int.TryParse(limitText,NumberStyles.None,CultureInfo.InvariantCulture,out var minutes)||minutes is<1 or>1440){RulesFeedback.Text="Enter a daily limit from 1 to 1440 minutes, or leave it empty.";return;}limit=minutes;}
        try{
            var rules=new FamilyRules(ReadFields("Bedtime",BedtimeEnabled,BedtimeDays,BedtimeStart,BedtimeEnd),ReadFields("School hours",SchoolEnabled,SchoolDays,SchoolStart,SchoolEnd),[..draftApplications],limit,WebsiteRules.Text.Split('\n').Select(line=>line.Trim()).Where(line=>line.Length!=0).ToArray());
            SaveDevice(settings with{Rules=rules});SetApplicationRules();RulesFeedback.Text=("Rules saved. "+ApplyWebRules()).Trim();
        }
        catch(ArgumentException error){RulesFeedback.Text=error.Message;}
        catch(Exception error)when(error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException){RulesFeedback.Text="Couldn’t save the rules.";}
    }
    private void AddApplications(object sender,RoutedEventArgs e){
        if(!parentUnlocked)return;
        var picker=new OpenFileDialog{Title="Choose applications",Filter="Windows executables (*.exe)|*.exe",CheckFileExists=true,Multiselect=true};
        if(picker.ShowDialog(this)!=true)return;
        var rejected=false;
        // Rejected picks are skipped and reported once. Duplicates are skipped, ignoring case.
        foreach(var path in picker.FileNames){if(!ForegroundMonitor.IsSelectable(path))rejected=true;else if(!draftApplications.Contains(path,StringComparer.OrdinalIgnoreCase))draftApplications.Add(path);}
        RulesFeedback.Text=rejected?"Choose local executables outside the Windows system folder.":"";
    }
    private void RemoveApplication(object sender,RoutedEventArgs e){if(parentUnlocked&&AppsList.SelectedItem is string selected)draftApplications.Remove(selected);}
    private string ApplyWebRules(){
        // Returns a status text for display. The callback saves the Edge entries this app owns.
        try{return EdgePolicy.Apply(settings,owned=>SaveDevice(settings with{EdgeEntries=owned}));}
        catch(Exception error)when(error is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException or System.Security.Cryptography.CryptographicException){return "Microsoft Edge’s policy couldn’t be configured.";}
    }
    /// <summary>
    /// SystemEvents raises this event off the UI thread, so state changes go through the
    /// dispatcher. Only lock and unlock matter here.
    /// </summary>
    private void OnSessionSwitch(object sender,Microsoft.Win32.SessionSwitchEventArgs e){
        if(e.Reason is not(Microsoft.Win32.SessionSwitchReason.SessionLock or Microsoft.Win32.SessionSwitchReason.SessionUnlock))return;
        // lastApp is cleared so the locked interval isn't credited to the app that was in front
        // before the lock.
        Dispatcher.InvokeAsync(()=>{sessionLocked=e.Reason==Microsoft.Win32.SessionSwitchReason.SessionLock;lastApp=null;if(sessionLocked)LockParentSettings();});
    }
    /// <summary>
    /// Bumping lockVersion invalidates every pending async parent action. The PIN boxes are cleared
    /// and the gate is shown again.
    /// </summary>
    private void LockParentSettings(){lockVersion++;parentUnlocked=false;Pin.Clear();Confirmation.Clear();ShowGate();}
    private void LockSettings(object sender,RoutedEventArgs e){LockParentSettings();Pin.Focus();}
}
