create table [pars] (
    [parsName] varchar(255) not null primary key,
    [parsValue] varchar(255)
);
