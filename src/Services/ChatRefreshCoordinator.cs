/*
 * Runs background refreshes of one customer chat on the dispatcher's thread. The public methods
 * record the route, visibility, network and sleep state, and most of them end in RequestRefresh,
 * which arms a short kick timer. Schedule arms the regular timer with a delay from Interval.
 * StartRound runs one repository sync on a worker thread. When that round ends it either starts a
 * queued round or schedules the next one. A change of route raises generation so stale results are
 * ignored, and StopTimer raises timerGeneration so callbacks from replaced timers do nothing.
 */
namespace DorreRio.App.Services;

using System.Windows.Threading;

/// <summary>
/// 调度客服聊天的刷新；
/// 本类单独负责可见性、队列化与重试。
/// </summary>
public sealed class ChatRefreshCoordinator : IDisposable
{
	public event Action<CustomerChatSyncResult>? Synchronized;
	public event Action<Exception>? Failed;
	public event Action<bool>? LoadingChanged;

	readonly CustomerChatRepository repository;
	readonly Dispatcher dispatcher;
	readonly TimeProvider clock;
	ITimer? timer;
	CancellationTokenSource? requestCancellation;
	Task? round;
	string? owner;
	string? peer;
	bool mainVisible;
	bool chatVisible;
	bool suspended;
	bool online = true;
	bool disposed;
	bool pending;
	long? lastUserSend;
	/// <summary>
	/// Raised on a route change and on Dispose; rounds and checks capture it and drop their outcome
	/// if it moved.
	/// </summary>
	int generation;
	/// <summary>
	/// Captured by each timer callback, so any StopTimer turns callbacks that are already queued
	/// into no-ops.
	/// </summary>
	int timerGeneration;
	int failures;
	/// <summary>
	/// Lets RefreshForCheckAsync tell whether a round succeeded while it waited.
	/// </summary>
	long successfulRounds;
	DateTimeOffset? deadline;
	/// <summary>
	/// True while the kick timer is armed, so visibility or activity changes don't replace it with
	/// a longer delay.
	/// </summary>
	bool timerIsKick;

	public ChatRefreshCoordinator(
		CustomerChatRepository repository,
		Dispatcher dispatcher,
		TimeProvider? clock = null)
	{
		this.repository = repository;
		this.dispatcher = dispatcher;
		this.clock = clock ?? TimeProvider.System;
	}

	internal TimeSpan? NextDelay =>
		deadline is { } at ? at - clock.GetUtcNow() : null;

	internal Task? CurrentRound => round;

	/// <summary>
	/// For example, a peer of "a", or a peer equal to the owner, disables all refreshing.
	/// </summary>
	bool CanRefresh =>
		!disposed && !suspended && online
		&& (mainVisible || chatVisible)
		&& !string.IsNullOrWhiteSpace(owner)
		&& peer is { Length: >= 2 }
		&& owner != peer;

	/// <summary>切换当前账号/对端。</summary>
	public void UpdateRoute(string? nextOwner, string? nextPeer)
	{
		dispatcher.VerifyAccess();
		nextOwner = string.IsNullOrWhiteSpace(nextOwner) ? null : nextOwner.Trim();
		nextPeer = string.IsNullOrWhiteSpace(nextPeer) ? null : nextPeer.Trim();
		if (owner == nextOwner && peer == nextPeer)
			return;

		generation++;
		StopTimer();
		// The cancelled round's result would be ignored anyway, because generation no longer
		// matches.
		requestCancellation?.Cancel();
		owner = nextOwner;
		peer = nextPeer;
		pending = false;
		failures = 0;
		lastUserSend = null;
		if (owner is not null && peer is { Length: >= 2 } validPeer && owner != validPeer)
			lastUserSend = repository.Load(owner, validPeer).LastUserSend;

		RequestRefresh();
	}

	/// <summary>记录主窗口/聊天框的可见性。</summary>
	public void SetVisibility(bool main, bool chat)
	{
		dispatcher.VerifyAccess();
		// Read before the fields change, so a switch from hidden to shown, or a chat opening, can
		// be detected.
		var wasVisible = mainVisible || chatVisible;
		var chatOpened = !chatVisible && chat;
		if (mainVisible == main && chatVisible == chat)
			return;
		mainVisible = main;
		chatVisible = chat;
		if (!CanRefresh)
		{
			StopTimer();
			pending = false;
			return;
		}
		// Otherwise it only reschedules for the new interval, e.g. closing the chat while the main
		// window stays visible moves it from 5 s to 30 s or 600 s.
		if (!wasVisible || chatOpened)
			RequestRefresh();
		else if (!timerIsKick)
			Schedule();
	}

	/// <summary>主窗口激活时请求刷新。</summary>
	public void MainActivated() => RequestRefresh();

	/// <summary>记录系统网络可用性。仅离线时暂停。</summary>
	public void SetOnline(bool available)
	{
		dispatcher.VerifyAccess();
		if (online == available)
			return;
		online = available;
		if (available)
		{
			// Clears backoff so polling after a reconnect starts from the base interval.
			failures = 0;
			RequestRefresh();
		}
		else
		{
			StopTimer();
			pending = false;
			requestCancellation?.Cancel();
		}
	}

	/// <summary>记录系统挂起/恢复。</summary>
	public void SetSuspended(bool value)
	{
		dispatcher.VerifyAccess();
		if (suspended == value)
			return;
		suspended = value;
		if (value)
		{
			StopTimer();
			pending = false;
			requestCancellation?.Cancel();
		}
		else
		{
			failures = 0;
			RequestRefresh();
		}
	}

	/// <summary>处理客户发送/重试事件，记录最近发送时间。</summary>
	public void ActivityChanged(long? timestamp)
	{
		dispatcher.VerifyAccess();
		if (lastUserSend == timestamp)
			return;
		lastUserSend = timestamp;
		// preserveEarlier keeps an earlier deadline, so a send never pushes the next refresh
		// later.
		if (!timerIsKick)
			Schedule(preserveEarlier: true);
	}

	/// <summary>
	/// 请求一次刷新，合并重复请求；
	/// 忙碌时仅标记 pending。UI 线程。
	/// </summary>
	public void RequestRefresh()
	{
		dispatcher.VerifyAccess();
		if (!CanRefresh)
			return;
		if (round is not null)
		{
			pending = true;
			return;
		}
		// A kick is already armed; this request merges into it.
		if (timerIsKick)
			return;
		// The 150 ms delay merges a burst of requests into one round.
		Arm(TimeSpan.FromMilliseconds(150), StartRound, kick: true);
	}

	/// <summary>
	/// 用户显式“检查消息”；等待当前或新请求完成并检查其是否成功。
	/// </summary>
	public async Task RefreshForCheckAsync()
	{
		dispatcher.VerifyAccess();
		if (!CanRefresh)
			throw new InvalidOperationException("客服暂不可用，请检查网络后再核对。");
		var ticket = generation;
		var previousSuccess = successfulRounds;
		// The round in flight may have started before this call, so another round is queued after
		// it.
		if (round is not null)
			pending = true;
		else
		{
			StopTimer();
			StartRound();
		}

		// Loops because the finally of a round can start a queued round before completing, and
		// that new round is awaited too.
		while (round is { } current)
			await current;

		// Fails if the last round failed, the state or route changed, or no new round succeeded.
		if (failures > 0 || !CanRefresh || ticket != generation || successfulRounds == previousSuccess)
			throw new InvalidOperationException("消息核对未完成，请稍后再试。");
	}

	/// <summary>计算刷新间隔。</summary>
	internal static TimeSpan Interval(
		bool visible,
		long? sent,
		DateTimeOffset now,
		int failures = 0)
	{
		// Recent means sent within the last 15 minutes (900000 ms); a timestamp in the future is
		// not recent.
		var isRecent = sent is { } value
			&& now.ToUnixTimeMilliseconds() - value is >= 0 and < 900000;
		var seconds = visible ? 5 : isRecent ? 30 : 600;
		// Example: visible with 3 failures gives 5 × 8 = 40 s; visible with 7 failures gives 640
		// s, capped to 600 s.
		return TimeSpan.FromSeconds(Math.Min(600, seconds * Math.Pow(2, Math.Min(failures, 7))));
	}

	void Schedule(bool preserveEarlier = false)
	{
		// Taken before StopTimer clears deadline.
		var earlierDeadline = preserveEarlier ? deadline : null;
		StopTimer();
		if (!CanRefresh || round is not null)
			return;
		var current = clock.GetUtcNow();
		var delay = Interval(chatVisible, lastUserSend, current, failures);
		// Example: a deadline 10 s away beats a new 30 s delay; a deadline already past fires at
		// once.
		if (earlierDeadline is { } scheduled && scheduled < current + delay)
			delay = scheduled > current ? scheduled - current : TimeSpan.Zero;
		// 收起时：发送后的 15 分钟窗口先于下次刷新结束，则到点重新计算间隔
		if (!chatVisible && lastUserSend is { } userSend)
		{
			var remain = DateTimeOffset.FromUnixTimeMilliseconds(userSend)
				.AddMinutes(15) - current;
			if (remain > TimeSpan.Zero && remain < delay)
			{
				// This timer only recomputes the schedule and does not start a round.
				Arm(remain, () => Schedule(), kick: false);
				return;
			}
		}
		Arm(delay, StartRound);
	}

	void Arm(TimeSpan delay, Action action, bool kick = false)
	{
		StopTimer();
		var ticket = timerGeneration;
		timerIsKick = kick;
		deadline = clock.GetUtcNow() + delay;
		// The callback runs off the UI thread, so it posts to the dispatcher, where the ticket
		// check rejects stale timers.
		timer = clock.CreateTimer(_ =>
		{
			if (dispatcher.HasShutdownStarted)
				return;
			dispatcher.BeginInvoke(() =>
			{
				if (disposed || ticket != timerGeneration)
					return;
				StopTimer();
				action();
			}, DispatcherPriority.Background);
		}, null, delay, Timeout.InfiniteTimeSpan);
	}

	void StopTimer()
	{
		timerGeneration++;
		timer?.Dispose();
		timer = null;
		deadline = null;
		timerIsKick = false;
	}

	void StartRound()
	{
		if (!CanRefresh || round is not null)
			return;
		StopTimer();
		pending = false;
		// TCS 必须覆盖整个生命周期（含 RunRoundAsync 中的异步前置）：
		// 用户核对检查会在等待后直接 await round，若指向尚未开跑的 Task
		// 会误判为“已完成”
		var completion = new TaskCompletionSource(
			TaskCreationOptions.RunContinuationsAsynchronously);
		// Set synchronously, so calls made before the sync starts already see the coordinator as
		// busy.
		round = completion.Task;
		var cancellation = requestCancellation = new CancellationTokenSource();
		_ = RunRoundAsync(owner!, peer!, generation, cancellation, completion);
	}

	async Task RunRoundAsync(
		string account,
		string target,
		int ticket,
		CancellationTokenSource cancellation,
		TaskCompletionSource completion)
	{
		LoadingChanged?.Invoke(true);
		var failed = false;
		try
		{
			// Task.Run keeps the sync off the UI thread; the await resumes on the dispatcher's
			// context.
			var result = await Task.Run(
				() => repository.SyncAsync(account, target, cancellation.Token),
				cancellation.Token);
			if (!disposed && ticket == generation)
			{
				failures = 0;
				successfulRounds++;
				lastUserSend = repository.Load(account, target).LastUserSend;
				Synchronized?.Invoke(result);
			}
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			if (!disposed && ticket == generation)
			{
				failed = true;
				// Capped at 7, the same cap Interval uses for its exponent.
				failures = Math.Min(failures + 1, 7);
				Failed?.Invoke(exception);
			}
		}
		finally
		{
			requestCancellation = null;
			cancellation.Dispose();
			round = null;
			if (!disposed)
			{
				LoadingChanged?.Invoke(false);
				// A pending request after a failure does not run at once; Schedule applies the
				// backoff instead.
				if (pending && !failed && CanRefresh)
					StartRound();
				else
				{
					pending = false;
					Schedule();
				}
			}
			// Completed last, so awaiters see round already cleared or replaced.
			completion.TrySetResult();
		}
	}

	public void Dispose()
	{
		if (disposed)
			return;
		disposed = true;
		// The round in flight then drops its result, and its finally does not reschedule.
		generation++;
		pending = false;
		StopTimer();
		requestCancellation?.Cancel();
	}
}
