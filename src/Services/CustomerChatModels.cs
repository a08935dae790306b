/*
 * Declares data records for customer chat: the identity used to send and receive, one message from
 * the server, and a page of messages with its paging counts.
 */
namespace DorreRio.App.Services;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>消息收发身份。</summary>
public sealed record CustomerChatIdentity(string Owner, string Token);

/// <summary>服务端返回的单条消息。</summary>
public sealed record CustomerChatRemoteMessage(
	long Id,
	string From,
	string To,
	string Type,
	string Content,
	long CreatedAt);

public sealed record CustomerChatPage(
	IReadOnlyList<CustomerChatRemoteMessage> Items,
	int Total,
	int PageIndex,
	int PageSize);
