/*
 * Turns each card-bar snapshot into a published one that carries the AI hint for its game state,
 * with all members serialized on one lock. Update strips any old hint, clears caches when the
 * round changes, reuses a cached or status hint when the state key repeats, publishes, and calls
 * dispatch only when no request is live. dispatch builds the decision on a worker task, and its
 * result lands only if the generation, token and state key still match. retireRequest bumps the
 * generation and cancels, so every reset path calls it first. Once the premium tier is found
 * lapsed, desired turns false and is never set back.
 */
using DorreRio.App.Models;
using System.Net.Http;
using DorreRio.App.Support;

namespace DorreRio.App.AI;

// 牌局级 AI 会话：缓存 / 竞态 / shutdown 由这里收口
public sealed class AlphaSession : IDisposable
{
    private readonly object gate = new();
    private readonly string game;
    private readonly AlphaRuntime runtime;
    private readonly IAlphaAiClient client;
    private readonly Action<CardBarSnapshot> publish;
    /// <summary>
    /// Successful hints by state key, capped at 100 entries together with decisionOrder.
    /// </summary>
    private readonly Dictionary<string, AlphaHint> decisions = new();
    // 按插入顺序淘汰最旧条目，避免 Dictionary 枚举顺序不确定
    private readonly LinkedList<string> decisionOrder = new();
    /// <summary>
    /// Stays set after a request finishes until retireRequest runs, so each state key gets at most
    /// one request until the key, the round or the keys change.
    /// </summary>
    private CancellationTokenSource? cts;
    private CardBarSnapshot? current;
    /// <summary>
    /// A non-cacheable hint, such as a failure message, shown only for the current key.
    /// </summary>
    private AlphaHint? status;
    private string requestKey = "";
    private int? requestRound;
    /// <summary>
    /// Captured by dispatch; every retire increments it so that late results are dropped.
    /// </summary>
    private long requestGeneration;
    private bool desired = true;
    private bool disposed;

    public AlphaSession(string game, AlphaRuntime runtime, Action<CardBarSnapshot> publish)
    {
        this.game = game;
        this.runtime = runtime;
        client = runtime.ClientFactory?.Invoke() ?? new AlphaAiClient(() => runtime.Keys.Current);
        this.publish = publish;
        runtime.Keys.Changed += onKeysChanged;
    }

    // 喂入最新快照（取最新帧，不排队）
    public void Update(CardBarSnapshot snapshot)
    {
        lock (gate)
        {
            if (disposed) return;
            // The caller's hint is discarded; a hint comes back only from the cache, from status
            // or from a finished request.
            current = snapshot.Copy() with { AiHint = null, AiEnabled = desired };
            if (!runtime.HasActiveSvip()) deactivate();
            if (!desired)
            {
                publish(current with { AiEnabled = false });
                return;
            }
            var nextKey = snapshot.AiState?.StateKey ?? "";
            // The comparison is on nullable values: moving from round 3 to round 4, or to no state
            // at all, counts as a new round and empties the cache.
            if (snapshot.AiState?.Round != requestRound)
            {
                retireRequest();
                decisions.Clear();
                decisionOrder.Clear();
                requestRound = snapshot.AiState?.Round;
                requestKey = "";
                status = null;
            }
            // On a new key no cache lookup happens here; dispatch below finds any cached hint and
            // publishes a second time.
            if (nextKey != requestKey || snapshot.AiState is null)
            {
                retireRequest();
                requestKey = nextKey;
                status = null;
                if (snapshot.AiState is null)
                {
                    decisions.Clear();
                    decisionOrder.Clear();
                }
            }
            else if (current.AiState is not null && decisions.TryGetValue(nextKey, out var cached))
            {
                current = current with { AiHint = cached };
            }
            else if (current.AiState is not null && status is not null)
            {
                current = current with { AiHint = status };
            }
            publish(current);
            if (cts is null) dispatch();
        }
    }

    /// <summary>
    /// Lets callers switch off between frames; it acts only while enabled and after the tier has
    /// lapsed, then republishes the last snapshot as disabled.
    /// </summary>
    public void ReconcileEntitlement()
    {
        lock (gate)
        {
            if (disposed || !desired || runtime.HasActiveSvip()) return;
            deactivate();
            if (current is not null) publish(current with { AiEnabled = false, AiHint = null });
        }
    }

    /// <summary>
    /// Callers hold gate and publish for themselves; this only clears state.
    /// </summary>
    private void deactivate()
    {
        desired = false;
        retireRequest();
        decisions.Clear();
        decisionOrder.Clear();
        status = null;
        current = current is null ? null : current with { AiHint = null, AiEnabled = false };
    }

    /// <summary>
    /// Drops the live request and status so that a failure caused by the key is retried with the
    /// new key.
    /// </summary>
    private void onKeysChanged()
    {
        lock (gate)
        {
            if (disposed || !desired || current is null) return;
            retireRequest();
            status = null;
            dispatch();
        }
    }

    private void dispatch()
    {
        // Runs only when IsMyTurn is true; the matched state is what the worker uses, even if
        // current changes later.
        if (current?.AiState is not { IsMyTurn: true } state || !desired) return;
        if (decisions.TryGetValue(state.StateKey, out var cached))
        {
            // 小 LRU：命中时把条目移到最新
            decisionOrder.Remove(state.StateKey);
            decisionOrder.AddLast(state.StateKey);
            current = current with { AiHint = cached };
            publish(current);
            return;
        }
        var source = new CancellationTokenSource();
        cts = source;
        var generation = requestGeneration;
        var token = source.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                var decision = AlphaDecisions.Build(game, state);
                var hint = decision.Hint;
                var cacheable = true;
                // 本地提示直接落地，不发起网络请求
                if (decision.Endpoint is not null)
                {
                    // SVIP 流程：先刷新密钥，再请求；不改动本地会话 desired
                    if (runtime.EnsureKey is not null)
                        await runtime.EnsureKey().WaitAsync(token).ConfigureAwait(false);
                    // An empty key yields a status that is not cached, so a later keys change can
                    // retry it.
                    if (runtime.Keys.Current.Length == 0)
                    {
                        hint = AlphaSupport.Status(state.StateKey, "AI密钥暂不可用");
                        cacheable = false;
                    }
                    else
                    {
                        var result = await client.RequestAsync(decision.Endpoint, decision.Fields, token)
                            .ConfigureAwait(false);
                        hint = AlphaAiClient.ToHint(state.StateKey, decision.Endpoint, result);
                        if (hint is null)
                        {
                            hint = AlphaSupport.Status(state.StateKey, "AI服务暂不可用");
                            cacheable = false;
                        }
                    }
                }
                lock (gate)
                {
                    // Drops the result if the session is disposed, disabled, superseded or
                    // cancelled, or if the screen has moved to another state key.
                    if (disposed || !desired || generation != requestGeneration ||
                        token.IsCancellationRequested || current?.AiState?.StateKey != state.StateKey) return;
                    // 回调执行前资格可能已被撤销
                    if (!runtime.HasActiveSvip())
                    {
                        deactivate();
                        publish(current with { AiEnabled = false, AiHint = null });
                        return;
                    }
                    // With no hint, nothing is published and the previous display stays.
                    if (hint is null) return;
                    if (cacheable)
                    {
                        decisions[state.StateKey] = hint;
                        decisionOrder.Remove(state.StateKey);
                        decisionOrder.AddLast(state.StateKey);
                        // Example: the 101st distinct key evicts the least recently used key at
                        // the head of the list.
                        if (decisionOrder.Count > 100)
                        {
                            decisions.Remove(decisionOrder.First!.Value);
                            decisionOrder.RemoveFirst();
                        }
                    }
                    else status = hint;
                    current = current with { AiHint = hint };
                    publish(current);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // 意外异常也落状态
                lock (gate)
                {
                    if (disposed || !desired || generation != requestGeneration ||
                        token.IsCancellationRequested || current?.AiState?.StateKey != state.StateKey) return;
                    status = AlphaSupport.Status(state.StateKey, "AI服务暂不可用");
                    current = current with { AiHint = status };
                    publish(current);
                }
            }
        });
    }

    /// <summary>
    /// Caller holds gate; the generation bump rejects a worker that has already passed its awaits.
    /// </summary>
    private void retireRequest()
    {
        requestGeneration++;
        cts?.Cancel();
        cts?.Dispose();
        cts = null;
    }

    /// <summary>
    /// Idempotent; the client is disposed outside the lock.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            runtime.Keys.Changed -= onKeysChanged;
            retireRequest();
            decisions.Clear();
            decisionOrder.Clear();
            status = null;
            current = null;
        }
        (client as IDisposable)?.Dispose();
    }
}
