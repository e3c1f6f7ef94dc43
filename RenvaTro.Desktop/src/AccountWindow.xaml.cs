/*
 * Runs a multi-page account dialog whose sign-in, register, reset, overview, recharge and payment
 * pages are siblings in one panel. ShowPage shows one of them at a time and sets the header,
 * footer buttons and notice to match it, then re-fits the window. Every server call goes through
 * RunAsync, which allows one call at a time via _busy, gives the action a 30-second token linked
 * to the window lifetime and turns failures into notice text. Session changes arrive through
 * SessionChanged and are drawn by RenderAccount, and a new snapshot generation wipes tiers, QR
 * image and polling. Payment runs from tier selection through StartPaymentAsync and DisplayOrder
 * to PollPaymentAsync, which re-queries every two seconds until the order is paid or ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

internal partial class AccountWindow : Window
{
    /// <summary>
    /// Source of the account snapshot; Changed is subscribed in the constructor and removed in the
    /// Closed handler.
    /// </summary>
    private readonly AccountSession _session;
    /// <summary>
    /// Holds the current order and its Paid, Terminal and CreationUncertain flags, which decide
    /// pages and buttons here; FinishOrder is called once a paid or ended order is left.
    /// </summary>
    private readonly AccountRechargeSession _recharge;
    /// <summary>
    /// Cancelled on close; every request timeout and poll token is linked to it, so closing aborts
    /// in-flight work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Pairs each rendered tier card with its tier so SelectTier can restyle borders; cleared and
    /// rebuilt together with TierCards.
    /// </summary>
    private readonly List<(Border View, PayTier Tier)> _tierViews = [];
    /// <summary>
    /// Ticks once a second while a resend countdown runs, decrementing _resetSeconds until the send
    /// button is enabled again at zero.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _resetCooldown = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Token source of the running poll loop, or null; starting a new loop cancels the old one, and
    /// a loop clears this field only while it still owns it.
    /// </summary>
    private CancellationTokenSource? _paymentQuery;
    private int _resetSeconds;
    /// <summary>
    /// Set while RunAsync runs, so a second click returns at once instead of queuing another
    /// request.
    /// </summary>
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// Cleared on a generation change so the next visit to the recharge page fetches tiers again.
    /// </summary>
    private bool _tiersLoaded;
    /// <summary>
    /// Generation of the last rendered snapshot; a different value means the account behind the
    /// dialog changed and all per-account UI is dropped.
    /// </summary>
    private long _generation;
    private FrameworkElement? _page;
    /// <summary>
    /// Kept so a late DownloadFailed from a replaced image can be ignored and its handler detached.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapImage? _qrImage;
    private PayTier? _selectedTier;

    public AccountWindow(Window owner, AccountSession session, AccountRechargeSession recharge)
    {
        InitializeComponent();
        Owner = owner;
        FontFamily = owner.FontFamily;
        _session = session;
        _recharge = recharge;
        // Seeded from the current snapshot so the first RenderAccount does not see a generation
        // change and wipe state.
        _generation = session.Snapshot.Generation;
        // Expanding or collapsing these sections changes the page's target height in
        // FitDialogToPage, so each toggle re-fits the window.
        PasswordSettings.Expanded += (_, _) => FitDialogToPage();
        PasswordSettings.Collapsed += (_, _) => FitDialogToPage();
        PaymentDetails.Expanded += (_, _) => FitDialogToPage();
        PaymentDetails.Collapsed += (_, _) => FitDialogToPage();
        DialogUiBehavior.CloseOnEscape(this);
        _session.Changed += SessionChanged;
        _resetCooldown.Tick += (_, _) =>
        {
            // Clamped at zero so an extra tick cannot go negative; with ResendAfter 60 the label
            // counts 59, 58 and so on, and at 0 the button is enabled and the timer stops.
            _resetSeconds = Math.Max(0, _resetSeconds - 1);
            ResetSendButton.Content = _resetSeconds > 0 ? $"{_resetSeconds} 秒后重发" : "发送验证码";
            ResetSendButton.IsEnabled = _resetSeconds == 0;
            if (_resetSeconds == 0) _resetCooldown.Stop();
        };
        Closed += (_, _) =>
        {
            // Set first so continuations still running after close return before touching
            // controls; typed secrets are cleared so they do not stay in the closed window.
            _closed = true;
            StopPaymentQuery();
            _lifetime.Cancel();
            _resetCooldown.Stop();
            _session.Changed -= SessionChanged;
            DetachQr();
            ClearSecrets();
        };
        // Rendered before the first ShowPage so the overview already holds the snapshot's figures;
        // without an identity the dialog starts on login.
        RenderAccount(session.Snapshot);
        ShowPage(session.Snapshot.Identity is null ? LoginPage : OverviewPage);
        Loaded += async (_, _) =>
        {
            // Positioning in FitDialogToPage needs IsLoaded, so the first fit waits for Loaded; a
            // signed-in session also gets an immediate balance refresh.
            FitDialogToPage();
            if (_session.Snapshot.Identity is not null)
                await RunAsync(_session.RefreshAsync, "正在刷新余额…");
        };
    }

    /// <summary>
    /// Leaving the payment page with a paid or ended order finishes that order and drops its QR
    /// image. Leaving it for any page stops polling, and switching to a different page clears all
    /// secret fields. The notice is reset only on a real page change, so re-showing the same page
    /// keeps any status message.
    /// </summary>
    private void ShowPage(FrameworkElement page)
    {
        if (_closed) return;
        var pageChanged = !ReferenceEquals(_page, page);
        // An unpaid, still-open order is kept here so it can be resumed from the recharge page's
        // pending card.
        if (ReferenceEquals(_page, PaymentPage) && !ReferenceEquals(page, PaymentPage)
            && (_recharge.Paid || _recharge.Terminal))
        {
            _recharge.FinishOrder();
            DetachQr();
            PaymentFailure.Visibility = Visibility.Collapsed;
            PaymentFailureText.Text = "";
        }
        // The poll loop also checks _page each round, but stopping here cancels an in-flight query
        // at once.
        if (!ReferenceEquals(page, PaymentPage))
            StopPaymentQuery();
        if (!ReferenceEquals(_page, page))
            ClearSecrets();
        foreach (FrameworkElement child in Pages.Children)
            child.Visibility = ReferenceEquals(child, page) ? Visibility.Visible : Visibility.Collapsed;
        _page = page;
        PageScroll.ScrollToTop();
        // The pay button sits in the footer for the recharge page only; on the payment page the
        // return button, wired to RechargeClicked, replaces Close.
        PaySelectedButton.Visibility = ReferenceEquals(page, RechargePage)
            ? Visibility.Visible : Visibility.Collapsed;
        PaymentReturnButton.Visibility = ReferenceEquals(page, PaymentPage)
            ? Visibility.Visible : Visibility.Collapsed;
        FooterCloseButton.Visibility = ReferenceEquals(page, PaymentPage)
            ? Visibility.Collapsed : Visibility.Visible;
        if (ReferenceEquals(page, OverviewPage))
            RenderQuota();
        AccountHeading.Text = ReferenceEquals(page, RechargePage) || ReferenceEquals(page, PaymentPage)
            ? "获取 / 充值额度" : "账号与额度";
        AccountSubtitle.Text = ReferenceEquals(page, RechargePage) || ReferenceEquals(page, PaymentPage)
            ? "EngiToken 共享额度 · 微信扫码充值" : "查看余额、兑换额度与管理登录状态";
        AccountSubtitle.Visibility = ReferenceEquals(page, PaymentPage) ? Visibility.Collapsed : Visibility.Visible;
        if (pageChanged)
        {
            if (ReferenceEquals(page, OverviewPage)) SetNotice("");
            else if (ReferenceEquals(page, RechargePage)) SetNotice("请选择套餐，付款前请核对账号、金额和次数。");
        }
        // The pay button's label and enabled state depend on _busy and recharge flags that may
        // have changed while another page was shown.
        if (ReferenceEquals(page, RechargePage)) UpdatePaymentAction();
        FitDialogToPage();
    }

    /// <summary>
    /// Sizes the window to a per-page target capped by the work area from
    /// MiniBarWindow.CurrentWorkArea, or workAreaOverride if given. If the window already
    /// overlapped that area, it is re-centred on its old centre and kept 16 px inside the edges.
    /// </summary>
    internal void FitDialogToPage(Rect? workAreaOverride = null)
    {
        if (_page is null || _closed) return;
        var area = workAreaOverride ?? MiniBarWindow.CurrentWorkArea(Owner ?? this);
        var center = new Point(Left + Width / 2, Top + Height / 2);
        // Before first placement Left and Top are NaN, and a window lying off the area is not
        // attached, so placement is then left to WPF.
        var attached = double.IsFinite(Left) && double.IsFinite(Top)
            && new Rect(Left, Top, Width, Height).IntersectsWith(area);
        var target = ReferenceEquals(_page, RechargePage) ? 600
            : ReferenceEquals(_page, OverviewPage) ? 560
            : 500;
        // Payment page with QR shown and details expanded targets 650 + 130 = 780; on a 768-high
        // work area the cap is 768 × 0.86 ≈ 660, so the height becomes 660 and the page scrolls.
        var targetHeight = ReferenceEquals(_page, RechargePage) ? 680
            : ReferenceEquals(_page, PaymentPage)
                ? ((QrSurface.Visibility == Visibility.Collapsed ? 520 : 650) + (PaymentDetails.IsExpanded ? 130 : 0))
            : ReferenceEquals(_page, OverviewPage) ? PasswordSettings.IsExpanded ? 730 : 600
            : ReferenceEquals(_page, LoginPage) ? 530
            : 620;
        // Keep the session dialog inside one work area: it is much longer
        // than the QR dialogs and close controls are needed on 1366 x 768.
        var available = Math.Max(320, area.Width - 40);
        var availableHeight = Math.Max(320, area.Height * 0.86);
        // Minimums are capped by the available space so they never exceed the maximums: a 400-wide
        // area gives available 360, and MinWidth becomes 360 rather than 440.
        MinWidth = Math.Min(440, available);
        MinHeight = Math.Min(420, availableHeight);
        MaxWidth = available;
        MaxHeight = availableHeight;
        Width = Math.Min(target, available);
        Height = Math.Min(targetHeight, availableHeight);
        // Content height can change without the window size changing, for example after an
        // expander toggle, so the page, panel, scroll viewer and its content presenter are
        // re-measured.
        _page.InvalidateMeasure();
        Pages.InvalidateMeasure();
        PageScroll.InvalidateMeasure();
        if (PageScroll.Template.FindName("PART_ScrollContentPresenter", PageScroll)
            is FrameworkElement presenter)
            presenter.InvalidateMeasure();
        if (IsLoaded && attached)
        {
            // Math.Clamp throws when min exceeds max, so the upper bound is raised to the lower
            // one: with area Left 0, Right 500 and Width 480 the upper bound 4 becomes 16 and Left
            // is 16.
            Left = Math.Clamp(center.X - Width / 2, area.Left + 16, Math.Max(area.Left + 16, area.Right - Width - 16));
            Top = Math.Clamp(center.Y - Height / 2, area.Top + 16, Math.Max(area.Top + 16, area.Bottom - Height - 16));
        }
    }

    /// <summary>
    /// Copies the snapshot into the overview and recharge labels, then reacts to state. A new
    /// generation resets all per-account UI and returns to login or overview. Being authenticated
    /// on a sign-in page moves to the overview, and a signed-out state forces login with a notice.
    /// Runs on each session change and after every successful RunAsync action.
    /// </summary>
    private void RenderAccount(AccountSnapshot snapshot)
    {
        if (_closed) return;
        var identity = snapshot.Identity;
        AccountName.Text = identity?.Username ?? "尚未登录";
        AccountEmail.Text = identity?.Email ?? "";
        RenderQuota();
        QuotaDetail.Text = identity is null ? ""
            : $"累计额度 {identity.QuotaTotal:N0} 次   ·   已使用 {identity.QuotaUsed:N0} 次";
        RechargeAccount.Text = identity is null ? "" : "充值账号：" + identity.Email;
        // Remaining 250 of 1000 gives 25; a zero total yields 0, which avoids dividing by zero,
        // and the clamp keeps over-use within 0–100.
        QuotaProgress.Value = identity is not null && identity.QuotaTotal > 0
            ? Math.Clamp(100d * identity.QuotaRemaining / identity.QuotaTotal, 0, 100) : 0;
        // Not authenticated but still holding an identity means the last confirmed figures are on
        // screen while the session recovers.
        BalanceFreshness.Text = snapshot.State != AccountState.Ready
            ? (identity is null ? "" : "当前显示上次确认的余额，正在恢复连接。")
            : $"余额更新于 {snapshot.Refreshed?.ToLocalTime():HH:mm:ss}";

        // Everything tied to the previous account is discarded: polling, QR image, tier cards and
        // selection, failure box and notice.
        if (snapshot.Generation != _generation)
        {
            _generation = snapshot.Generation;
            StopPaymentQuery();
            DetachQr();
            _tiersLoaded = false;
            TierCards.Children.Clear();
            _tierViews.Clear();
            _selectedTier = null;
            PaySelectedButton.IsEnabled = false;
            PasswordSettings.IsExpanded = false;
            PaymentFailure.Visibility = Visibility.Collapsed;
            PaymentFailureText.Text = "";
            SetNotice("");
            ShowPage(identity is null ? LoginPage : OverviewPage);
        }
        if (snapshot.State == AccountState.Ready &&
            (ReferenceEquals(_page, LoginPage) || ReferenceEquals(_page, RegisterPage) ||
             ReferenceEquals(_page, ResetPage)))
        {
            ShowPage(OverviewPage);
        }
        // Runs after the generation block, so the sign-out notice overrides the notice cleared
        // there.
        if (snapshot.State == AccountState.SignedOut)
        {
            ShowPage(LoginPage);
            SetNotice("登录已失效，请重新登录。");
        }
    }

    private void SessionChanged(AccountSnapshot snapshot)
    {
        // Changed may fire off the UI thread; in that case rendering is posted to the dispatcher
        // and runs later.
        if (Dispatcher.CheckAccess()) RenderAccount(snapshot);
        else Dispatcher.BeginInvoke(() => RenderAccount(snapshot));
    }

    private void RenderQuota()
    {
        // Reads the live session snapshot, not a passed one, so ShowPage can call it without a
        // snapshot.
        var identity = _session.Snapshot.Identity;
        RemainingQuota.Text = identity is null ? "—" : $"{identity.QuotaRemaining:N0} 次";
    }

    private void SetNotice(string text)
    {
        if (_closed) return;
        Notice.Text = text;
        // Empty or whitespace-only text hides the notice line entirely.
        Notice.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Returns at once if a call is running or the window is closed; otherwise disables the pages
    /// and shows the processing text. The action's token is cancelled after 30 s or on close. On
    /// success the success text is shown. Without one, the notice is cleared only if the action
    /// left the processing text, so a notice set by the action survives. Exceptions not caught
    /// below reach the async void caller.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action, string processing = "正在处理…",
        string? success = null)
    {
        if (_busy || _closed) return;
        _busy = true;
        Pages.IsEnabled = false;
        // Called after _busy is set so the pay button is disabled for the whole call.
        UpdatePaymentAction();
        SetNotice(processing);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            await action(timeout.Token);
            // The window may have closed during the await; its controls are then left alone.
            if (_closed) return;
            RenderAccount(_session.Snapshot);
            if (success is not null) SetNotice(success);
            else if (Notice.Text == processing) SetNotice("");
        }
        catch (GalmeniaException ex) when (ReferenceEquals(_page, RechargePage)
            && ex.Message.Contains("支付通道返回错误", StringComparison.Ordinal))
        {
            // Only on the recharge page does this payment-channel message go into the expandable
            // failure box, with a shorter notice shown below.
            PaymentFailureText.Text = ex.Message;
            PaymentFailure.Visibility = Visibility.Visible;
            SetNotice("支付通道未能生成付款码。此次请求已被拒绝，可稍后手动重试。");
        }
        catch (GalmeniaException ex)
        {
            // An Unauthorized status becomes a fixed sign-in message; any other status shows the
            // server's own message.
            SetNotice(ex.StatusCode == HttpStatusCode.Unauthorized
                ? "登录信息无效，请核对邮箱和密码或重新登录。" : ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Covers both the 30 s timeout and a close; the request may still have reached the
            // server, hence the warning against resubmitting.
            SetNotice("请求暂未确认。若已提交充值或兑换，请先核对余额，不要重复提交。");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
            or NotSupportedException)
        {
            SetNotice("暂时无法连接服务，请稍后重试。");
        }
        finally
        {
            // Reset in finally so a failed call cannot leave the dialog locked; controls are
            // re-enabled only while the window is open.
            _busy = false;
            if (!_closed)
            {
                Pages.IsEnabled = true;
                UpdatePaymentAction();
            }
        }
    }

    private bool ValidateEmail(TextBox field)
    {
        var value = field.Text.Trim();
        if (MailAddress.TryCreate(value, out var parsed) && parsed.Address == value && value.Contains('@'))
            return true;
        SetNotice("请输入有效的邮箱地址。");
        field.Focus();
        return false;
    }

    private bool ValidatePassword(PasswordBox field, bool newPassword = false)
    {
        // New passwords need at least 6 characters; an existing password only needs to be
        // non-empty.
        if (field.Password.Length >= (newPassword ? 6 : 1)) return true;
        SetNotice(newPassword ? "新密码至少需要 6 位。" : "请输入密码。");
        field.Focus();
        return false;
    }

    private void LoginPageClicked(object sender, RoutedEventArgs e)
    {
        ShowPage(LoginPage);
        SetNotice("");
    }

    private void RegisterPageClicked(object sender, RoutedEventArgs e)
    {
        // Carries the typed login email into the register form; the reset page does the same.
        RegisterEmail.Text = LoginEmail.Text;
        ShowPage(RegisterPage);
        SetNotice("填写邮箱、用户名与密码即可注册。");
    }

    private void ResetPageClicked(object sender, RoutedEventArgs e)
    {
        ResetEmail.Text = LoginEmail.Text;
        ShowPage(ResetPage);
        SetNotice("请检查邮箱中的验证码邮件。");
    }

    private async void LoginClicked(object sender, RoutedEventArgs e)
    {
        // Validation runs before RunAsync so a rejected form never sets _busy; the password is
        // cleared afterwards whether the call succeeded, failed or was skipped as busy.
        if (!ValidateEmail(LoginEmail) || !ValidatePassword(LoginPassword)) return;
        await RunAsync(async ct =>
        {
            await _session.LoginAsync(LoginEmail.Text.Trim(), LoginPassword.Password, ct);
            // Without CanWrite the page stays here, though RunAsync's later RenderAccount still
            // moves to the overview if the state is Authenticated.
            if (_session.Snapshot.CanWrite) ShowPage(OverviewPage);
        }, "正在登录…", "登录成功。");
        LoginPassword.Clear();
    }

    private async void RegisterClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(RegisterUsername.Text))
        {
            SetNotice("请输入用户名。");
            RegisterUsername.Focus();
            return;
        }
        if (!ValidateEmail(RegisterEmail) || !ValidatePassword(RegisterPassword, true)) return;
        await RunAsync(async ct =>
        {
            await _session.RegisterAsync(RegisterUsername.Text.Trim(), RegisterEmail.Text.Trim(),
                RegisterPassword.Password, ct);
            if (_session.Snapshot.CanWrite) ShowPage(OverviewPage);
        }, "正在注册…", "注册成功，欢迎使用。");
        RegisterPassword.Clear();
    }

    private async void SendCodeClicked(object sender, RoutedEventArgs e)
    {
        // Ignored while a countdown runs; ResendAfter seconds from the reply start the countdown,
        // and zero or a negative value leaves the button enabled.
        if (_resetSeconds > 0 || !ValidateEmail(ResetEmail)) return;
        await RunAsync(async ct =>
        {
            var response = await _session.SendResetCodeAsync(ResetEmail.Text.Trim(), ct);
            _resetSeconds = Math.Max(0, response.ResendAfter);
            ResetSendButton.IsEnabled = _resetSeconds == 0;
            if (_resetSeconds > 0)
            {
                ResetSendButton.Content = $"{_resetSeconds} 秒后重发";
                _resetCooldown.Start();
            }
        }, "正在发送验证码…", "验证码已发送，请查收邮箱。");
    }

    private async void ResetClicked(object sender, RoutedEventArgs e)
    {
        if (!ValidateEmail(ResetEmail) || !ValidatePassword(ResetPassword, true)) return;
        if (string.IsNullOrWhiteSpace(ResetCode.Text))
        {
            SetNotice("请输入邮箱验证码。");
            ResetCode.Focus();
            return;
        }
        await RunAsync(async ct =>
        {
            await _session.ResetPasswordAsync(ResetEmail.Text.Trim(), ResetCode.Text.Trim(),
                ResetPassword.Password, ct);
            if (_session.Snapshot.CanWrite) ShowPage(OverviewPage);
        }, "正在重置密码…", "密码已重置，已重新登录。");
        // Clears every secret field, including the verification code, whatever the outcome.
        ClearSecrets();
    }

    private void OverviewClicked(object sender, RoutedEventArgs e) => ShowPage(OverviewPage);
    private void RedeemPageClicked(object sender, RoutedEventArgs e)
    {
        // The redeem box lives on the overview page, so that page is shown before focusing it.
        ShowPage(OverviewPage);
        RedeemKey.Focus();
    }
    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
    private async void RefreshClicked(object sender, RoutedEventArgs e) =>
        await RunAsync(RefreshBalanceAsync, "正在刷新余额…");

    private async Task RefreshBalanceAsync(CancellationToken ct)
    {
        await _session.RefreshAsync(ct);
        // This notice replaces the processing text, so RunAsync, having no success text here,
        // leaves it in place.
        SetNotice(_session.Snapshot.State == AccountState.Ready
            ? "余额已更新。" : "暂时无法确认最新余额，请稍后重试。");
    }

    private async void RedeemClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(RedeemKey.Text))
        {
            SetNotice("请输入兑换码。");
            RedeemKey.Focus();
            return;
        }
        await RunAsync(async ct =>
        {
            var receipt = await _session.RedeemAsync(RedeemKey.Text.Trim(), ct);
            // Cleared only after the server accepts the code, so a failed redemption keeps the
            // code for another try.
            RedeemKey.Clear();
            ShowPage(OverviewPage);
            // The added quota comes from the receipt, so it is reported even when the follow-up
            // balance is unconfirmed.
            SetNotice(_session.Snapshot.State == AccountState.Ready
                ? $"兑换成功，增加 {receipt.AddedQuota:N0} 次额度。"
                : $"兑换已确认增加 {receipt.AddedQuota:N0} 次，最新余额暂未确认，请稍后刷新。");
        }, "正在兑换额度…");
    }

    private async void ChangePasswordClicked(object sender, RoutedEventArgs e)
    {
        if (!ValidatePassword(OldPassword) || !ValidatePassword(NewPassword, true)) return;
        await RunAsync(ct => _session.ChangePasswordAsync(OldPassword.Password, NewPassword.Password, ct),
            "正在保存密码…", "密码修改成功。");
        OldPassword.Clear();
        NewPassword.Clear();
    }

    private async void LogoutClicked(object sender, RoutedEventArgs e)
    {
        // RunAsync re-renders afterwards, and if the snapshot is then SignedOut RenderAccount
        // shows the login page.
        await RunAsync(_session.LogoutAsync, "正在退出…", "已退出登录。");
    }

    /// <summary>
    /// Also handles the payment page's return button. A paid or ended order is finished before the
    /// switch so the pending card no longer offers it, and tiers are fetched only once per
    /// generation.
    /// </summary>
    private async void RechargeClicked(object sender, RoutedEventArgs e)
    {
        if (_recharge.Paid || _recharge.Terminal) _recharge.FinishOrder();
        ShowPage(RechargePage);
        RenderPending();
        if (!_tiersLoaded)
            await LoadTiersAsync();
    }

    private async void ReloadTiersClicked(object sender, RoutedEventArgs e) => await LoadTiersAsync();

    /// <summary>
    /// The generation is captured before the request, so a reply that arrives after an account
    /// change is discarded. Tiers with non-positive amount or quota are dropped, and the previous
    /// selection is restored by Id if that tier is still listed.
    /// </summary>
    private async Task LoadTiersAsync()
    {
        TierStatus.Text = "正在获取可用套餐…";
        await RunAsync(async ct =>
        {
            var generation = _session.Snapshot.Generation;
            var tiers = await _session.GetTiersAsync(ct);
            if (_closed || generation != _session.Snapshot.Generation) return;
            var selectedId = _selectedTier?.Id;
            TierCards.Children.Clear();
            _tierViews.Clear();
            _selectedTier = null;
            PaySelectedButton.IsEnabled = false;
            // Debug tiers come first, then ascending amount: amounts 30, 10 and a debug 0.01 list
            // as 0.01, 10, 30.
            foreach (var tier in tiers.Where(t => t.Amount > 0 && t.Quota > 0).OrderByDescending(t => t.IsDebug)
                         .ThenBy(t => t.Amount))
            {
                var content = new StackPanel();
                if (tier.IsDebug)
                {
                    var debug = new TextBlock
                    {
                        Text = "测试套餐 · 当前账号专属",
                        FontSize = 12,
                        Margin = new Thickness(0, 0, 0, 5),
                        TextWrapping = TextWrapping.Wrap
                    };
                    debug.SetResourceReference(TextBlock.ForegroundProperty, "AppPrimaryBrush");
                    content.Children.Add(debug);
                }
                content.Children.Add(new TextBlock
                {
                    Text = tier.Title, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
                });
                var quota = new TextBlock { Text = $"{tier.Quota:N0} 次", Margin = new Thickness(0, 7, 0, 0) };
                quota.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedBrush");
                content.Children.Add(quota);
                if (!string.IsNullOrWhiteSpace(tier.Description))
                {
                    var description = new TextBlock
                    {
                        Text = tier.Description,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    description.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedBrush");
                    content.Children.Add(description);
                }
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(content);
                var priceBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
                var price = new TextBlock
                {
                    Text = $"¥ {tier.Amount:0.00}", FontSize = 24, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                price.SetResourceReference(TextBlock.ForegroundProperty, "AppPrimaryBrush");
                priceBox.Children.Add(price);
                if (!string.IsNullOrWhiteSpace(tier.Badge))
                {
                    var badge = new TextBlock
                    {
                        Text = tier.Badge, FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxWidth = 115,
                        Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Right
                    };
                    badge.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedBrush");
                    priceBox.Children.Add(badge);
                }
                Grid.SetColumn(priceBox, 1);
                row.Children.Add(priceBox);

                var select = new Button
                {
                    Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Margin = new Thickness(0), Padding = new Thickness(18, 14, 18, 14)
                };
                select.SetResourceReference(StyleProperty, "TierSelection");
                // Gives screen readers the title, quota and price, since the button's content is a
                // nested layout.
                AutomationProperties.SetName(select,
                    $"选择{tier.Title}，{tier.Quota}次，{tier.Amount:0.00}元");
                // The lambda captures this iteration's tier, so each card selects its own tier.
                select.Click += (_, _) => SelectTier(tier);
                var view = new Border
                {
                    Child = select, Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(0)
                };
                view.SetResourceReference(StyleProperty, "AccountCard");
                _tierViews.Add((view, tier));
                TierCards.Children.Add(view);
            }
            // Set only after every card is built, so a failed or discarded load leaves it false
            // and the next visit retries.
            _tiersLoaded = true;
            RechargePage.InvalidateMeasure();
            Pages.InvalidateMeasure();
            PageScroll.InvalidateMeasure();
            if (PageScroll.Template.FindName("PART_ScrollContentPresenter", PageScroll)
                is FrameworkElement presenter)
                presenter.InvalidateMeasure();
            TierStatus.Text = TierCards.Children.Count == 0
                ? "暂时没有可用套餐，你也可以使用兑换码充值。"
                : "套餐价格与次数由服务器实时提供。";
            SetNotice("请选择套餐，付款前请核对账号、金额和次数。");
            // With no match FirstOrDefault returns the default tuple, whose Tier is null, so
            // nothing is reselected.
            var previous = _tierViews.FirstOrDefault(v => v.Tier.Id == selectedId).Tier;
            if (previous is not null) SelectTier(previous);
        }, "正在获取套餐…");
        // Still false if the action failed, timed out, was skipped as busy or was discarded by a
        // generation change.
        if (!_tiersLoaded) TierStatus.Text = "套餐获取未完成，请点击重新获取。";
    }

    private void SelectTier(PayTier tier)
    {
        // The chosen card gets a 2 px primary border and the others 1 px; while the last order's
        // creation is uncertain, the notice warns instead of confirming the choice.
        _selectedTier = tier;
        foreach (var (view, item) in _tierViews)
        {
            view.BorderThickness = new Thickness(item.Id == tier.Id ? 2 : 1);
            view.SetResourceReference(Border.BorderBrushProperty,
                item.Id == tier.Id ? "AppPrimaryBrush" : "AppBorderBrush");
        }
        UpdatePaymentAction();
        SetNotice(_recharge.CreationUncertain
            ? "上次下单结果未确认，请先核对充值结果，避免重复下单。"
            : $"已选择 {tier.Title} · {tier.Quota:N0} 次。点击付款后生成二维码。");
    }

    private void UpdatePaymentAction()
    {
        // A non-debug tier at 19.9 reads as the scan-to-pay label with (¥19.90); an uncertain
        // earlier creation disables the button whatever is selected.
        PaySelectedButton.IsEnabled = !_busy && _selectedTier is not null && !_recharge.CreationUncertain;
        PaySelectedButton.Content = _recharge.CreationUncertain ? "上次下单结果待核对"
            : _selectedTier is null ? "选择套餐后付款"
            : $"{(_selectedTier.IsDebug ? "测试充值" : "微信扫码支付")}（¥{_selectedTier.Amount:0.00}）";
    }

    private async void PaySelectedClicked(object sender, RoutedEventArgs e)
    {
        if (_selectedTier is not null) await StartPaymentAsync(_selectedTier);
    }

    private void RenderPending()
    {
        var order = _recharge.Order;
        // The card shows for a stored order or an uncertain creation; resume needs an order, since
        // an uncertain creation has no order id to query.
        PendingCard.Visibility = order is null && !_recharge.CreationUncertain
            ? Visibility.Collapsed : Visibility.Visible;
        ResumeOrderButton.Visibility = order is null ? Visibility.Collapsed : Visibility.Visible;
        PendingText.Text = order is not null
            ? $"你有一笔{(_recharge.Paid ? "已支付" : "待核对")}订单：¥{order.Amount:0.00} · {order.Quota:N0} 次。"
            : "上次下单未获得可查询的订单号。请先核对余额或联系支持，避免重复下单。";
        if (_recharge.CreationUncertain)
            SetNotice("上次下单结果未确认，请先核对余额或联系支持，避免重复下单。");
    }

    private async Task StartPaymentAsync(PayTier tier)
    {
        if (_busy || _closed) return;
        PaymentFailure.Visibility = Visibility.Collapsed;
        PaymentFailureText.Text = "";
        // Set only once the order is shown, so polling starts only when an order reached the
        // payment page; a busy RunAsync skips the action and leaves it false.
        var displayed = false;
        await RunAsync(async ct =>
        {
            var order = await _recharge.CreateOrResumeAsync(tier, ct);
            if (_closed) return;
            DisplayOrder(order);
            displayed = true;
            SetNotice("");
        }, "正在准备付款…");
        // CreationUncertain may have changed during the call, so the pay button is refreshed even
        // after a failure.
        UpdatePaymentAction();
        if (displayed && ReferenceEquals(_page, PaymentPage)) StartPaymentQuery();
    }

    private void ResumeClicked(object sender, RoutedEventArgs e)
    {
        var order = _recharge.Order;
        if (order is null) return;
        DisplayOrder(order);
        StartPaymentQuery();
    }

    private void DisplayOrder(PayOrder order)
    {
        // ShowPage stops any running poll, so both callers start polling only after this returns.
        ShowPage(PaymentPage);
        SetNotice("");
        PaymentTitle.Text = "微信扫一扫付款";
        PaymentAmount.Text = $"¥ {order.Amount:0.00}";
        PaymentQuota.Text = $"{order.Title} · {order.Quota:N0} 次额度";
        PaymentAccount.Text = "充值账号：" + _session.Snapshot.Identity?.Email;
        PaymentOrderId.Text = "订单号：" + order.OrderId;
        // Buttons and the QR surface hidden by an earlier paid or ended order are restored for
        // this one.
        PaymentDoneButton.Visibility = Visibility.Collapsed;
        QueryPaymentButton.Visibility = RetryQrButton.Visibility = QrSurface.Visibility = Visibility.Visible;
        PaymentStatus.Text = "等待付款，正在查询订单状态…";
        LoadQr(order);
        FitDialogToPage();
    }

    private void LoadQr(PayOrder order)
    {
        // Detaches the previous image first so its late failure cannot overwrite this order's
        // status.
        DetachQr();
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            _qrImage = image;
            // Attached before EndInit so asynchronous download failures are seen; errors raised
            // while creating the image land in the catch.
            image.DownloadFailed += QrFailed;
            image.BeginInit();
            // Bypasses the image cache so a reload fetches the image again.
            image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            image.UriSource = order.QrUrl;
            image.EndInit();
            PaymentQr.Source = image;
        }
        catch (Exception ex) when (ex is NotSupportedException or WebException or IOException)
        {
            PaymentStatus.Text = "付款码加载失败，可重载这笔订单的付款码。";
        }
    }

    private void QrFailed(object? sender, System.Windows.Media.ExceptionEventArgs e)
    {
        // Ignores failures from a replaced image and any that arrive after payment was confirmed.
        if (!_closed && ReferenceEquals(sender, _qrImage) && !_recharge.Paid)
            PaymentStatus.Text = "付款码加载失败，可重载这笔订单的付款码。";
    }

    private void DetachQr()
    {
        if (_qrImage is not null) _qrImage.DownloadFailed -= QrFailed;
        _qrImage = null;
        PaymentQr.Source = null;
    }

    private void RetryQrClicked(object sender, RoutedEventArgs e)
    {
        var order = _recharge.Order;
        // Reloads only for an unpaid order that has not ended.
        if (order is not null && !_recharge.Paid && !_recharge.Terminal) LoadQr(order);
    }

    private void QueryPaymentClicked(object sender, RoutedEventArgs e) => StartPaymentQuery();

    private void StopPaymentQuery()
    {
        // Only cancels; the loop that owns the source disposes it in its finally.
        _paymentQuery?.Cancel();
        _paymentQuery = null;
    }

    private void StartPaymentQuery()
    {
        StopPaymentQuery();
        var source = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _paymentQuery = source;
        // Not awaited; PollPaymentAsync catches its expected exceptions and reports them in
        // PaymentStatus.
        _ = PollPaymentAsync(source);
    }

    /// <summary>
    /// Each round queries the order with a 20 s timeout linked to this loop, then waits 2 s. It
    /// stops on cancellation, a generation change, close or leaving the payment page. Paid
    /// refreshes the balance and shows the result; Terminal shows the order has ended. The query
    /// button stays disabled while the loop runs.
    /// </summary>
    private async Task PollPaymentAsync(CancellationTokenSource source)
    {
        var generation = _session.Snapshot.Generation;
        QueryPaymentButton.IsEnabled = false;
        try
        {
            while (!source.IsCancellationRequested && ReferenceEquals(_page, PaymentPage))
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(source.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                // An order already known to be paid skips the query and goes straight to the
                // balance refresh.
                if (!_recharge.Paid) await _recharge.QueryAsync(timeout.Token);
                if (source.IsCancellationRequested || generation != _session.Snapshot.Generation || _closed) return;
                if (_recharge.Paid)
                {
                    QrSurface.Visibility = RetryQrButton.Visibility = Visibility.Collapsed;
                    DetachQr();
                    // The refresh shares this round's 20 s timeout.
                    await _session.RefreshAsync(timeout.Token);
                    if (source.IsCancellationRequested || generation != _session.Snapshot.Generation || _closed) return;
                    PaymentTitle.Text = "支付已确认";
                    var refreshed = _session.Snapshot.State == AccountState.Ready;
                    // The success text appears only when the refresh left the session
                    // Authenticated; otherwise the query button stays so the user can check again.
                    PaymentStatus.Text = refreshed
                        ? $"充值成功，增加 {_recharge.Order!.Quota:N0} 次。\n当前剩余 {_session.Snapshot.Identity!.QuotaRemaining:N0} 次。"
                        : "支付已确认，最新余额暂未确认。请稍后重新查询，不要重复付款。";
                    PaymentDoneButton.Visibility = refreshed ? Visibility.Visible : Visibility.Collapsed;
                    QueryPaymentButton.Visibility = refreshed ? Visibility.Collapsed : Visibility.Visible;
                    SetNotice("");
                    FitDialogToPage();
                    return;
                }
                if (_recharge.Terminal)
                {
                    QrSurface.Visibility = RetryQrButton.Visibility = QueryPaymentButton.Visibility = Visibility.Collapsed;
                    PaymentDoneButton.Visibility = Visibility.Visible;
                    PaymentStatus.Text = "订单已结束，未确认付款。可返回后重新选择套餐。";
                    DetachQr();
                    FitDialogToPage();
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(2), source.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // If this loop's own source was not cancelled, the cancellation came from the 20 s
            // round timeout.
            if (!source.IsCancellationRequested)
                PaymentStatus.Text = "查询暂时超时，请重新查询这笔订单，不要重复付款。";
        }
        catch (Exception ex) when (ex is GalmeniaException or HttpRequestException or IOException)
        {
            if (!source.IsCancellationRequested && !_closed)
                PaymentStatus.Text = ex is GalmeniaException ? ex.Message
                    : "暂时无法查询支付结果。请重新查询这笔订单，不要重复付款。";
        }
        finally
        {
            // Only the owning loop clears _paymentQuery and re-enables the button; a loop replaced
            // by a newer one leaves both to its successor.
            if (ReferenceEquals(source, _paymentQuery))
            {
                _paymentQuery = null;
                if (!_closed) QueryPaymentButton.IsEnabled = true;
            }
            source.Dispose();
        }
    }

    private void PaymentDoneClicked(object sender, RoutedEventArgs e)
    {
        StopPaymentQuery();
        // Finishing a paid or ended order here means the pending card shown afterwards no longer
        // lists it.
        if (_recharge.Paid || _recharge.Terminal) _recharge.FinishOrder();
        ShowPage(OverviewPage);
        RenderPending();
    }

    /// <summary>
    /// Runs on every page change, after a reset attempt and on close.
    /// </summary>
    private void ClearSecrets()
    {
        LoginPassword.Clear();
        RegisterPassword.Clear();
        ResetPassword.Clear();
        ResetCode.Clear();
        OldPassword.Clear();
        NewPassword.Clear();
        RedeemKey.Clear();
    }
}
