/*
 * Declares immutable record types for a signed-in user's session identity, device session log
 * entries and a user's role and effective permissions profile.
 */
using System.Text.Json;

namespace Melrolia.MobileGateway.Models;

/// <summary>
/// Callers must supply only Id, UserName, FullName and RoleId; device fields take the listed
/// defaults, and the cash box and cost center ids stay null unless given.
/// </summary>
public sealed record SessionUser(
    int Id,
    string UserName,
    string FullName,
    int RoleId,
    string DeviceId = "default-device",
    string DeviceName = "جهاز موبايل",
    int? DefaultCashBoxId = null,
    int? DefaultCostCenterId = null);

public sealed record DeviceSessionLogDto(
    long RecordRef,
    DateTime Date,
    string Title,
    string Details,
    string Operation,
    string DeviceName,
    string UserName,
    int Level);

/// <summary>
/// ملف تعريف الصلاحيات للمستخدم.
/// </summary>
public sealed record UserPermissionsProfileDto(
    int UserId,
    string UserName,
    string FullName,
    int RoleId,
    string RoleName,
    bool IsAdminRole,
    EffectivePermissionsDto Permissions);
