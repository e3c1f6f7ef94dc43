/*
 * The planning dispatcher, the half of PlanningConversationSession that turns one typed request
 * into a published task state. RequestAsync reads the CAD status, the selection and the parametric
 * parts on the drawing, builds the PlanningContext, then either applies a pending design choice,
 * hands the request to the matching rule-based designer through DesignShaftAsync, or asks the
 * provider through TimedPlanAsync. A provider reply is parsed, normalized, auto-chosen or offered
 * as advice, checked against its tool scope (a narrowed scope is widened to the full catalog once)
 * and reviewed against a fresh CAD status; a failed review gets one correction round whose plan,
 * if it fails again, keeps the steps that pass on their own. Every path ends in Publish with
 * Ready, Blocked, Failed or Stopped.
 */
using System.Net.Http;
using System.Text.Json;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.Transport;

public sealed partial class PlanningConversationSession
{
    private static readonly JsonElement NoArguments = JsonDocument.Parse("{}").RootElement.Clone();
    private static readonly JsonSerializerOptions PartsJson = new(JsonSerializerDefaults.Web);

    private async Task<PlanningTaskSnapshot> RequestAsync(string input, CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _taskStop.Token);
        var token = stop.Token;
        var target = _target!;
        var rounds = Snapshot.Rounds + 1;
        // A user asking how conflicts are handled while a question is open gets the standing
        // answer sent in their place; the history still shows what they typed.
        if (Snapshot.State == PlanningTaskState.Blocked && PlanningToolRouting.IsConflictQuestion(input))
        {
            _typedInput = (PlanningToolRouting.ConflictAnswer, input);
            input = PlanningToolRouting.ConflictAnswer;
        }
        PlanningMessage[] history = [.. Snapshot.Messages, new PlanningMessage("user", input)];
        try
        {
            Activity("正在读取图纸", "读取当前图纸、图层和选择；尚未绘图。", 2);
            var current = await _status.ReadAsync(target.ProcessId, target.SessionId, token);
            if (current.Document is null || current.Document.Id != target.Document?.Id)
            {
                Publish(PlanningTaskState.Failed, "目标图纸已切换或已关闭，计划未提交。", null, history, rounds,
                    "planning_document_changed");
                return Snapshot;
            }
            var selection = await _tools.ReadSelectionAsync(current, token);
            if (!selection.Success)
            {
                Publish(PlanningTaskState.Failed, UserFailure.Present(selection.ErrorCode, selection.Message), null,
                    history, rounds, selection.ErrorCode);
                return Snapshot;
            }
            var selected = ToolClient.DecodeSelection(selection);
            var partsRead = await _tools.ExecuteAsync(current.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"),
                ParametricPartTools.ReadId, current.SessionId, current.Document.Id, NoArguments), token);
            IReadOnlyList<ParametricPartSnapshot>? parts = partsRead.Success && partsRead.Data is { } data
                && data.TryGetProperty("parts", out var list)
                    ? list.Deserialize<ParametricPartSnapshot[]>(PartsJson)
                    : null;
            var scope = PlanningToolRouting.Select(history, selected.Objects.Length, parts);
            // The context carries the parts only when the request is routed to change one of them
            // (the part-update routes), so a new part may still be drawn beside them.
            Volatile.Write(ref _snapshot, Snapshot with
            {
                Context = new PlanningContext(current.Document.Name, selected.CurrentLayer, selected.LayerCount,
                    selected.Objects, scope.Tools is [{ Id: ParametricPartTools.UpdateId }] ? parts : null)
            });
            int maximumSteps = _allowMultiStep ? ToolPlanFactory.MaximumBatchSteps : 1;

            // 1. An answer naming one of the offered design options rebuilds that design.
            if (ConsumeDesignChoice(input) is { } chosen)
            {
                var choice = NormalizeReply(PlanningReplyParser.Parse(chosen), history, out _);
                return Finish(choice, await ReviewLatestAsync(current, selected, choice, history, maximumSteps, token),
                    history, rounds);
            }

            // 2. The rule-based designers read their own sentences without a model; what they
            // build is checked like any plan but is not bound by the model's step limit.
            RecordScope(scope);
            int local = ToolPlanFactory.MaximumBatchSteps;
            switch (scope.Name)
            {
                case "轴承套筒端盖设计":
                    return await DesignShaftAsync(target, current, selected, history, local, token, parts ?? [], bearingPart: true);
                case "轴承套筒端盖重设计":
                    return await DesignShaftAsync(target, current, selected, history, local, token, parts, bearingPart: true, bearingRedesign: true);
                case "序号按位置重排":
                    return await DesignShaftAsync(target, current, selected, history, local, token, balloonOrder: true);
                case "减速器轴重设计":
                    return await DesignShaftAsync(target, current, selected, history, local, token, parts);
                case "按规则恢复尺寸":
                    return await DesignShaftAsync(target, current, selected, history, local, token,
                        program: notes => DesignOverrides.Reply(history, parts!, notes), programActivity: "正在按规则恢复尺寸");
                case "需求表修改":
                    return await DesignShaftAsync(target, current, selected, history, local, token,
                        program: notes => PartSentenceEdit.Reply(history, parts!, notes), programActivity: "正在按需求表修改");
                case "减速器轴设计":
                    return await DesignShaftAsync(target, current, selected, history, local, token);
                case "齿轮零件出图":
                    return await DesignShaftAsync(target, current, selected, history, local, token, gearPart: true);
                case "螺栓连接装配图":
                    return await DesignShaftAsync(target, current, selected, history, local, token, boltedJoint: true);
                case "法兰零件出图":
                    return await DesignShaftAsync(target, current, selected, history, local, token,
                        program: notes => FlangePartRequest.Reply(history, notes), programActivity: "正在读取法兰参数");
                case "板件零件出图":
                    return await DesignShaftAsync(target, current, selected, history, local, token,
                        program: notes => PlatePartRequest.Reply(history, notes), programActivity: "正在读取板件参数");
                case "钣金零件出图":
                    return await DesignShaftAsync(target, current, selected, history, local, token,
                        program: notes => BendPartRequest.Reply(history, notes), programActivity: "正在读取钣金参数");
            }

            // 3. Everything else goes to the provider. A narrowed scope that the reply refuses or
            // steps outside of is widened once to the full catalog.
            var request = new PlanningRequest(Recent(history), Snapshot.Context!, scope.Tools,
                scope.Rules + PlanningToolRouting.RequestSafety(maximumSteps), Snapshot.Id, Guid.NewGuid().ToString(),
                maximumSteps);
            var raw = await TimedPlanAsync(request, token);
            var reply = PlanningReplyParser.Parse(raw);
            if (!scope.IsFull && (reply.Kind == PlanningReplyKind.Refusal
                || reply.Kind == PlanningReplyKind.Plan && PlanningToolRouting.OutsideScope(reply.PlanJson!, scope.Tools) is not null))
            {
                scope = PlanningToolRouting.Full(history);
                RecordScope(scope);
                request = request with
                {
                    Tools = scope.Tools, Rules = scope.Rules + PlanningToolRouting.RequestSafety(maximumSteps),
                    RequestId = Guid.NewGuid().ToString()
                };
                raw = await TimedPlanAsync(request, token, expandingScope: true);
                reply = PlanningReplyParser.Parse(raw);
            }
            if (reply.Kind == PlanningReplyKind.Plan && PlanningToolRouting.OutsideScope(reply.PlanJson!, scope.Tools) is { } outside)
            {
                Publish(PlanningTaskState.Failed, $"方案使用了本次未开放的操作 {outside}，尚未绘图。请换个说法或分步描述。",
                    null, history, rounds, "planning_scope_miss");
                return Snapshot;
            }
            reply = NormalizeReply(reply, history, out var compilation);
            reply = AutoChoose(reply, ref compilation, history);
            if (OfferDesignAdvice(reply, compilation, history))
                return Snapshot;
            if (compilation is { PlanJson: null })
            {
                Publish(PlanningTaskState.Failed, compilation.Message, null, history, rounds,
                    compilation.ErrorCode ?? "design_compilation_failed");
                return Snapshot;
            }
            var prepared = await ReviewLatestAsync(current, selected, reply, history, maximumSteps, token);
            if (prepared is { Ready: false, ErrorCode: not ("planning_document_changed" or "cad_not_ready_after_planning") })
            {
                // 4. One correction round: the review finding goes back to the model beside its
                // own reply, and the corrected plan is reviewed leniently; should that fail too,
                // the steps that pass on their own are kept.
                request = request with
                {
                    Messages = [.. request.Messages, new PlanningMessage("assistant", raw),
                        new PlanningMessage("user", "检查发现：" + prepared.Message + "\n请修正方案，用户给定的尺寸保持不变。")],
                    RequestId = Guid.NewGuid().ToString()
                };
                var corrected = PlanningReplyParser.Parse(
                    await TimedPlanAsync(request, token, correction: true, reason: Brief(prepared.Message)));
                corrected = NormalizeReply(corrected, history, out var recompiled);
                if (corrected.Kind == PlanningReplyKind.Plan && recompiled is not { PlanJson: null })
                    (reply, prepared) = (corrected, await ReviewLatestAsync(current, selected, corrected, history, maximumSteps,
                        token, lenient: true));
            }
            return Finish(reply, prepared, history, rounds);
        }
        catch (ModelWaitTimeout timeout)
        {
            Publish(PlanningTaskState.Failed,
                $"{timeout.Phase}等待 AI 超过 {timeout.Milliseconds / 1000} 秒，尚未绘图。请稍后重试；请求编号：{timeout.RequestId}",
                null, history, rounds, "planning_timeout");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Publish(PlanningTaskState.Stopped, "任务已取消，未执行 CAD 修改。", null, history, rounds, "planning_cancelled");
        }
        catch (Exception exception) when (exception is PlanningTransportException or HttpRequestException)
        {
            Publish(PlanningTaskState.Failed, "无法连接 AI 服务，尚未绘图。请检查网络后重试。", null, history, rounds,
                "provider_connection_failed");
        }
        catch (PlanningServiceException exception)
        {
            Publish(PlanningTaskState.Failed, exception.Message, null, history, rounds,
                string.IsNullOrEmpty(exception.Code) ? "planning_service_failed" : exception.Code);
        }
        catch (UnauthorizedAccessException exception)
        {
            Publish(PlanningTaskState.Failed, exception.Message, null, history, rounds, "account_required");
        }
        catch (FormatException exception)
        {
            Publish(PlanningTaskState.Failed, exception.Message, null, history, rounds, "invalid_plan");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or TimeoutException)
        {
            Publish(PlanningTaskState.Failed, UserFailure.Present("cad_not_ready", exception.Message), null, history,
                rounds, "cad_not_ready");
        }
        return Snapshot;
    }

    /// <summary>
    /// Reviews a plan reply against a status read after planning, with the selection read before
    /// it. A lenient review that fails still keeps the steps that pass on their own. Other replies
    /// need no review and give null.
    /// </summary>
    private async Task<PlanPreparation?> ReviewLatestAsync(
        CadStatus current, CadSelectionSnapshot selected, PlanningReply reply, PlanningMessage[] history,
        int maximumSteps, CancellationToken token, bool lenient = false)
    {
        if (reply.Kind != PlanningReplyKind.Plan)
            return null;
        var latest = await ReadReviewStatusAsync(current, token);
        if (latest.Document?.Id != current.Document?.Id)
            return new PlanPreparation(null, "planning_document_changed", "规划期间切换了目标图纸，计划未提交。");
        if (latest.Readiness != CadReadiness.Ready)
            return new PlanPreparation(null, "cad_not_ready_after_planning", UserFailure.Present("cad_not_ready_after_planning", ""));
        var prepared = ReviewPlan(latest, reply.PlanJson!, selected, maximumSteps, history, lenient);
        return !prepared.Ready && lenient
            ? PlanSalvage.Salvage(latest, reply.PlanJson!, selected, maximumSteps, _adjustments) ?? prepared
            : prepared;
    }

    /// <summary>
    /// Publishes a clarification as Blocked, a refusal as Failed, and a reviewed plan as Ready or
    /// Failed. A decision the model took on its own is kept as an adjustment note.
    /// </summary>
    private PlanningTaskSnapshot Finish(PlanningReply reply, PlanPreparation? prepared, PlanningMessage[] history, int rounds)
    {
        PlanningMessage[] answered = [.. history, new PlanningMessage("assistant", reply.Message)];
        if (prepared is null)
            Publish(reply.Kind == PlanningReplyKind.Clarification ? PlanningTaskState.Blocked : PlanningTaskState.Failed,
                reply.Message, null, answered, rounds,
                reply.Kind == PlanningReplyKind.Clarification ? null : "planning_refused");
        else if (!prepared.Ready)
            Publish(PlanningTaskState.Failed,
                UserFailure.Present(prepared.ErrorCode, prepared.Message) + FailureCategory(prepared.Message), null,
                answered, rounds, prepared.ErrorCode);
        else
        {
            if (PlanningToolRouting.DecisionNote(reply.Message) is { } note)
                _adjustments.Add(note);
            Publish(PlanningTaskState.Ready, string.IsNullOrWhiteSpace(reply.Message) ? prepared.Message : reply.Message,
                prepared.Plan, answered, rounds);
        }
        return Snapshot;
    }
}
