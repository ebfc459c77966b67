-- ODIN database (PostgreSQL stands in for SQL Server): the orders and the function DataManager calls.
CREATE TABLE Orders (
    nOrderId bigint PRIMARY KEY,
    nRecommendationId bigint,
    nMarketSegmentId bigint,
    sSymbol text,
    nQuantity int,
    nPrice numeric,
    dtOrderTime timestamp
);

-- Today's orders of the segments in list, such as '1,2'.
CREATE FUNCTION stp_MUGetOrdersForMarkets(list text) RETURNS SETOF Orders LANGUAGE sql AS $$
    SELECT * FROM Orders
    WHERE nMarketSegmentId = ANY (string_to_array(list, ',')::bigint[]) AND dtOrderTime::date = current_date
    ORDER BY nOrderId
$$;
