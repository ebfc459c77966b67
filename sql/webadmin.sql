-- WEBADMIN database (PostgreSQL stands in for SQL Server): the schedule, the orders posted from ODIN and the functions DataManager calls.
CREATE TABLE MarketEODSchedule (
    nMarketSegmentId bigint,
    nDayOfWeek int,           -- .NET DayOfWeek: 0 = Sunday
    dtScheduleTime timestamp  -- only the time of day counts
);

CREATE TABLE Recommendations (
    nRecommendationId bigint PRIMARY KEY,
    dtExpiry timestamp
);

CREATE TABLE RecommendationOrders (
    nOrderId bigint PRIMARY KEY,
    nRecommendationId bigint,
    nMarketSegmentId bigint,
    sSymbol text,
    nQuantity int,
    nPrice numeric,
    dtOrderTime timestamp
);

CREATE TABLE RecommendationOrdersArchive (LIKE RecommendationOrders INCLUDING ALL);

-- The day's schedule of one segment, or of every segment when segment is 0, earliest time of day first.
CREATE FUNCTION stp_MUGetMarketEODScheduleForScheduler(segment int, day int)
RETURNS TABLE (nMarketSegmentId bigint, dtScheduleTime timestamp) LANGUAGE sql AS $$
    SELECT s.nMarketSegmentId, s.dtScheduleTime FROM MarketEODSchedule s
    WHERE s.nDayOfWeek = $2 AND ($1 = 0 OR s.nMarketSegmentId = $1)
    ORDER BY s.dtScheduleTime::time, s.nMarketSegmentId
$$;

-- Stores the orders of DataSet OrdersFromRecommendations, table OrdersInfo; an order already stored is kept once.
CREATE FUNCTION stp_ProcessRecommendationOrders(xml text) RETURNS void LANGUAGE sql AS $$
    INSERT INTO RecommendationOrders
    SELECT * FROM xmltable('/OrdersFromRecommendations/OrdersInfo' PASSING CAST($1 AS xml) COLUMNS
        norderid bigint, nrecommendationid bigint, nmarketsegmentid bigint,
        ssymbol text, nquantity int, nprice numeric, dtordertime timestamp)
    ON CONFLICT (nOrderId) DO NOTHING
$$;

-- Moves the orders whose recommendation has expired into the archive.
CREATE FUNCTION stp_MUArchiveExpiredRecoomendationOrders() RETURNS void LANGUAGE sql AS $$
    WITH moved AS (
        DELETE FROM RecommendationOrders o USING Recommendations r
        WHERE r.nRecommendationId = o.nRecommendationId AND r.dtExpiry < localtimestamp
        RETURNING o.*)
    INSERT INTO RecommendationOrdersArchive SELECT * FROM moved
$$;
