/*
 * Lists the five states a requirement can take.
 */
namespace TalriVel.Module.DevelopmentManagement.Models;

public enum RequirementStatus { 记录中, 已确认, 开发中, 已完成, 已废弃 }
