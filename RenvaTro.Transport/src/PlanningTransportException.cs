/*
 * Builds a user-facing message for a broken AI service connection from the stage and request id,
 * stating that no drawing operation was sent; stages other than the two response stages get a
 * generic line.
 */
namespace RenvaTro.Transport;

/// <summary>AI 服务连接阶段异常；调用方只向用户展示简洁说明。</summary>
public sealed class PlanningTransportException(string requestId, string stage, Exception inner)
    : System.Net.Http.HttpRequestException(Describe(requestId, stage), inner)
{
    private static string Describe(string requestId, string stage)
    {
        var phase = stage == "response_headers" ? "等待 AI 服务响应时连接中断，未收到响应头。"
            : stage == "response_body" ? "接收 AI 方案时连接中断，方案未接收完整。"
            : "AI 服务连接中断。";
        return phase + "尚未发送绘图操作；无需修改绘图需求。请求编号：" + requestId;
    }
}
