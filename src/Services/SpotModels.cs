/*
 * Models an advertising spot with display text for its duration, play count and status. It decides
 * from the local clock whether the spot may play now by checking a date range, weekdays and a
 * daily time window. SpotData holds the same fields with the duration in milliseconds.
 */
using System;
using System.Collections.Generic;

namespace StreamBoss.Services;

public sealed record SpotItem(
    string Name, string Path, TimeSpan Duration, int PlayCount=0,
    string Target="Radio", string Sponsor="", string Priority="Normal",
    List<DayOfWeek>? Days=null, TimeSpan? TimeStart=null, TimeSpan? TimeEnd=null,
    DateTime? DateFrom=null, DateTime? DateTo=null)
{
    /// <summary>
    /// Hours appear only from 60 minutes up: 75 seconds gives "1:15", 3725 seconds gives "1:02:05".
    /// </summary>
    public string DurationText => Duration.TotalMinutes>=60
        ?$"{(int)Duration.TotalHours}:{Duration.Minutes:D2}:{Duration.Seconds:D2}"
        :$"{(int)Duration.TotalMinutes}:{Duration.Seconds:D2}";
    public string PlayCountText=>$"{PlayCount}×";
    public SpotItem WithPlayCount(int n)=>this with{PlayCount=n};
    public SpotItem WithTarget(string t)=>this with{Target=t};
    public bool IsEligibleNow()
    {
        var now=DateTime.Now;
        if(DateFrom.HasValue && now.Date<DateFrom.Value.Date)return false;
        if(DateTo.HasValue && now.Date>DateTo.Value.Date)return false;
        // A null or empty Days list allows every day.
        if(Days is{Count:>0} && !Days.Contains(now.DayOfWeek))return false;
        // The window applies only when both ends are set, with inclusive bounds. If the start is
        // after the end, the window wraps past midnight: 22:00–02:00 rejects 12:00 but accepts
        // 23:00 and 01:00.
        if(TimeStart.HasValue && TimeEnd.HasValue)
        {
            var t=now.TimeOfDay;var s=TimeStart.Value;var e=TimeEnd.Value;
            if(s<=e){if(t<s||t>e)return false;}
            else{if(t<s&&t>e)return false;}
        }
        return true;
    }
    public string StatusText
    {
        get{
            var now=DateTime.Now;
            // Expiry is checked before the schedule, so a past spot reports expired rather than
            // out of hours.
            if(DateTo.HasValue && now.Date>DateTo.Value.Date)return "Expirado";
            if(DateFrom.HasValue && now.Date<DateFrom.Value.Date)return "Programado";
            if(!IsEligibleNow())return "Fuera de horario";
            return "Activo";
        }
    }
    /// <summary>
    /// Any priority other than "Alta" or "Baja" weighs like Normal.
    /// </summary>
    public int PriorityWeight=>Priority switch{"Alta"=>3,"Baja"=>1,_=>2};
}

internal sealed record SpotData(string Name,string Path,long DurationMs,int PlayCount,
    string Target="Radio",string Sponsor="",string Priority="Normal",
    List<DayOfWeek>? Days=null,TimeSpan? TimeStart=null,TimeSpan? TimeEnd=null,
    DateTime? DateFrom=null,DateTime? DateTo=null);
