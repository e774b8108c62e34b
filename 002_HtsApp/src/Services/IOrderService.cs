using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Hts.Core;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>주문 서비스.</summary>
public interface IOrderService
{
    /// <summary>주문 전송.</summary>
    Task<string> PlaceAsync(OrderRequest request, CancellationToken cancellationToken = default);
    /// <summary>주문 정정.</summary>
    Task<string> ModifyAsync(ModifyRequest request, CancellationToken cancellationToken = default);
    /// <summary>주문 취소.</summary>
    Task<string> CancelAsync(string orderCode, CancellationToken cancellationToken = default);
    /// <summary>주문 목록 삭제.</summary>
    Task<string> ClearAsync(string orderCode, CancellationToken cancellationToken = default);
    /// <summary>스톱 주문 추가.</summary>
    Task<string> PlaceStopOrderAsync(StopOrderPlaceRequest request, CancellationToken cancellationToken = default);
    /// <summary>스톱 주문 삭제.</summary>
    Task<string> CancelStopOrderAsync(string orderCode, CancellationToken cancellationToken = default);
}
